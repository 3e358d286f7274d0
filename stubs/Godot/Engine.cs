// Stands in for the Godot engine: resources, loading, printing, input, OS and Engine, as GodotSharp names them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Godot;

public class Resource : GodotObject
{
	public string ResourcePath { get; set; } = "";
}

public class Material : Resource { }
public class BaseMaterial3D : Material { }
public class StandardMaterial3D : BaseMaterial3D { }
public class Mesh : Resource { }
public class ArrayMesh : Mesh { }

public class PackedScene : Resource
{
	internal static readonly Dictionary<string, Func<Node>> Builders = new();

	/// <summary>For the start: what instantiating the scene at this path builds.</summary>
	public static void Register(string path, Func<Node> build) => Builders[path] = build;

	public Node Instantiate()
	{
		var node = Builders[ResourcePath]();
		node.SceneFilePath = ResourcePath;
		return node;
	}

	public T Instantiate<T>() where T : class => (T)(object)Instantiate();
}

public static class GD
{
	public static void Print(params object[] what) => Console.WriteLine(string.Concat(what));

	public static void PrintErr(params object[] what) => Console.Error.WriteLine(string.Concat(what));

	/// <summary>A registered scene, or a resource file whose header names its type; else an error and null.</summary>
	public static T Load<T>(string path) where T : class
	{
		if (PackedScene.Builders.ContainsKey(path))
			return new PackedScene { ResourcePath = path } as T;
		var file = Globalize(path);
		if (!File.Exists(file))
		{
			PrintErr($"ERROR: Cannot open file '{path}'.");
			return null;
		}
		var type = Regex.Match(File.ReadLines(file).First(), "type=\"(\\w+)\"").Groups[1].Value;
		var resource = (Resource)Activator.CreateInstance(Type.GetType("Godot." + type)!);
		resource.ResourcePath = path;
		return resource as T;
	}

	/// <summary>res:// is the folder of the program, where its build copies the project's files.</summary>
	internal static string Globalize(string path) => Path.Combine(AppContext.BaseDirectory, path.Replace("res://", ""));
}

public static class Input
{
	private static HashSet<string> _actions;
	private static readonly Dictionary<string, float> Pressed = new();

	/// <summary>The actions of project.godot's [input] section.</summary>
	private static bool IsKnown(string action)
	{
		_actions ??= File.ReadLines(GD.Globalize("res://project.godot")).SkipWhile(l => l != "[input]").Skip(1)
			.TakeWhile(l => !l.StartsWith('[')).Where(l => l.Contains('=')).Select(l => l[..l.IndexOf('=')]).ToHashSet();
		if (!_actions.Contains(action))
			GD.PrintErr($"ERROR: The InputMap action \"{action}\" doesn't exist.");
		return _actions.Contains(action);
	}

	public static float GetActionStrength(string action, bool exactMatch = false) =>
		IsKnown(action) && Pressed.TryGetValue(action, out var strength) ? strength : 0;

	public static bool IsActionPressed(string action, bool exactMatch = false) => GetActionStrength(action) > 0;

	public static void ActionPress(string action, float strength = 1f)
	{
		if (IsKnown(action))
			Pressed[action] = strength;
	}

	public static void ActionRelease(string action) => Pressed.Remove(action);
}

public static class OS
{
	/// <summary>This stand-in is no export and no dedicated server: it has no feature tags.</summary>
	public static bool HasFeature(string tagName) => false;
}

public static class Engine
{
	public static bool IsEditorHint() => false;
}
