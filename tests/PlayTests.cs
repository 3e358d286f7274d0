/*
 * End-to-end checks that start hosted or joined game sessions and read back the status text each
 * one reports. Game.Start launches a session, Status runs the given commands in order and returns
 * the resulting text, and Game.Player pulls one player's position and camera flag out of that text
 * by peer id. The map assertions compare fixed tile-count summaries, with 288 grass, 288 dirt and
 * 0 trees on a fresh map. Client tests always start the host before the client.
 */
using Xunit;

namespace ColabFarm.Tests;

/// <summary>Every host listens on port 5501, so these run one at a time.</summary>
[CollectionDefinition("port 5501", DisableParallelization = true)]
public class Port5501 { }

[Collection("port 5501")]
public class HostTests
{
	[Fact]
	public void HostedPlayerRestsOnTheDrawnMap()
	{
		using var host = Game.Start("host");
		var status = host.Status("wait 60");
		// The host's own player has peer id "1" and holds the camera.
		Assert.Equal((1f, 0.5f, 0f, true), Game.Player(status, "1"));
		Assert.Contains("| ground.tres grass_floor.tres 288 | ground.tres dirt_floor.tres 288 | tree.tres dirt_floor.tres 0", status);
	}

	[Fact]
	public void MoveRightWalksAlongX()
	{
		using var host = Game.Start("host");
		var before = Game.Player(host.Status("wait 60"), "1")!.Value;
		var after = Game.Player(host.Status("move_right 60"), "1")!.Value;
		// Requires a gain of more than 4 in X, not just any change, so small jitter cannot pass.
		Assert.True(after.X > before.X + 4, $"{before} -> {after}");
		Assert.Equal((before.Y, before.Z), (after.Y, after.Z));
	}

	[Fact]
	public void ActionOnTheFloorPlantsATree()
	{
		using var host = Game.Start("host");
		var status = host.Status("wait 60", "action", "wait 60");
		// One action changes the fresh counts of 288, 288 and 0 to 289, 287 and 1.
		Assert.Contains("| ground.tres grass_floor.tres 289 | ground.tres dirt_floor.tres 287 | tree.tres dirt_floor.tres 1", status);
	}
}

[Collection("port 5501")]
public class ClientTests
{
	/// <summary>
	/// Reading a host status before starting the client puts the host in a reported state first.
	/// The client's peer id is then taken from its own first status.
	/// </summary>
	private static (Game Host, Game Client, string Id) Join()
	{
		var host = Game.Start("host");
		host.Status();
		var client = Game.Start("join");
		return (host, client, Game.PeerId(client.Status()));
	}

	[Fact]
	public void JoinedClientGetsBothPlayersAndTheWholeMap()
	{
		var (host, client, id) = Join();
		using (host)
		using (client)
		{
			var status = client.Status("wait 120");
			// On the client, the host's player has no camera and the client's own player has it.
			Assert.False(Game.Player(status, "1")!.Value.Camera);
			Assert.True(Game.Player(status, id)!.Value.Camera);
			Assert.Contains("| ground.tres grass_floor.tres 288 | ground.tres dirt_floor.tres 288 | tree.tres dirt_floor.tres 0", status);
		}
	}

	[Fact]
	public void ClientWalksOnBothPeers()
	{
		var (host, client, id) = Join();
		using (host)
		using (client)
		{
			var before = Game.Player(client.Status("wait 120"), id)!.Value;
			var onClient = Game.Player(client.Status("move_right 60", "wait 30"), id)!.Value;
			var onHost = Game.Player(host.Status(), id)!.Value;
			Assert.True(onClient.X > before.X + 4, $"{before} -> {onClient}");
			// The host must see the client's new X within 0.1.
			Assert.Equal(onHost.X, onClient.X, 0.1f);
		}
	}

	[Fact]
	public void ClientPlantsATreeThatBothPeersDraw()
	{
		var (host, client, _) = Join();
		using (host)
		using (client)
		{
			const string planted = "| ground.tres grass_floor.tres 289 | ground.tres dirt_floor.tres 287 | tree.tres dirt_floor.tres 1";
			Assert.Contains(planted, client.Status("wait 120", "action", "wait 60"));
			Assert.Contains(planted, host.Status());
		}
	}

	[Fact]
	public void ClientThatQuitsLeavesTheHost()
	{
		var (host, client, id) = Join();
		using (host)
		using (client)
		{
			// Confirms the client is on the host before quitting, so the null check later shows it
			// was removed.
			Assert.NotNull(Game.Player(host.Status("wait 60"), id));
			client.Quit();
			var status = host.Status("wait 60");
			Assert.Null(Game.Player(status, id));
			Assert.NotNull(Game.Player(status, "1"));
		}
	}
}
