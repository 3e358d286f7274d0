using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace ColabFarm.Tests;

/// <summary>The built start program, run as a user runs it: typed commands in, status lines out.</summary>
public sealed class Game : IDisposable
{
	private readonly Process _process;

	private Game(string mode)
	{
		var start = new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "ColabFarm.Example.dll"), mode])
		{
			RedirectStandardInput = true,
			RedirectStandardOutput = true,
			RedirectStandardError = true,
		};
		_process = Process.Start(start)!;
		_process.ErrorDataReceived += (_, _) => { };
		_process.BeginErrorReadLine();
	}

	public static Game Start(string mode) => new(mode);

	/// <summary>Types the commands, then status, and returns the status line.</summary>
	public string Status(params string[] commands)
	{
		foreach (var command in commands)
			Type(command);
		Type("status");
		while (true)
		{
			var line = _process.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(60)).Result;
			Assert.NotNull(line);
			if (line.StartsWith("status "))
				return line;
		}
	}

	public void Type(string command) => _process.StandardInput.WriteLine(command);

	public void Quit()
	{
		Type("quit");
		Assert.True(_process.WaitForExit(30_000));
	}

	public static string PeerId(string status) => Regex.Match(status, @"^status peer (\d+)").Groups[1].Value;

	/// <summary>The player's position, and whether its camera is current; null when the status shows no such player.</summary>
	public static (float X, float Y, float Z, bool Camera)? Player(string status, string id)
	{
		var match = Regex.Match(status, $@"\| player {id} at \(([^,]+), ([^,]+), ([^)]+)\)( camera)?");
		if (!match.Success)
			return null;
		float Coordinate(int group) => float.Parse(match.Groups[group].Value, System.Globalization.CultureInfo.InvariantCulture);
		return (Coordinate(1), Coordinate(2), Coordinate(3), match.Groups[4].Success);
	}

	public void Dispose()
	{
		if (!_process.HasExited)
			_process.Kill();
		_process.Dispose();
	}
}
