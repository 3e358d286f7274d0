// The start: does the Godot engine's part for the stand-in build, and no more: the scenes as the .tscn files
// would hold them, the keyboard as typed commands, the main loop at 60 frames a second and a one-line screen.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using ColabFarm.Scripts;
using Godot;

// Each path is both the key its builder is registered under and the SceneFilePath that the
// spawners match.
const string PlayerScene = "res://Prefabs/Player.tscn", LevelScene = "res://Scenes/mainscene.tscn";

// Children left unnamed take their type name when added, so paths such as
// PlayerInput:InputDirection and the Camera3D lookup in Status find them.
PackedScene.Register(PlayerScene, () => With(new Player(), new Camera3D(), new RayCast3D(),
	Synchronizer(new PlayerInput(), "PlayerInput:InputDirection"), Synchronizer(new MultiplayerSynchronizer(), ".:PlayerID", ".:SyncPosition")));
// The spawner's path ../Players is relative to the spawner itself, so spawned players land in the
// sibling Players node.
PackedScene.Register(LevelScene, () => With(new Level(), new Node3D { Name = "Players" }, Spawner("PlayerSpawner", "../Players", PlayerScene),
	new TerrainDraw(), Synchronizer(new TerrainSync(), "TerrainSync:TerrainChunk", "TerrainSync:TerrainInitLoader", "TerrainSync:NumberOfCuadrants")));

var tree = new SceneTree();
// Clients receive the level from the server through the spawner of mainscene.tscn.
var startup = With(new Startup(), new Node { Name = "Level" }, new Control { Name = "Interface" }, Spawner("LevelSpawner", "../Level", LevelScene));
// Startup was filled before joining, so this enters its whole subtree and, the root being ready,
// readies its children before Startup itself.
tree.Root.AddChild(startup);
if (args.FirstOrDefault() == "host")
	startup.OnHostModePressed();
else if (args.FirstOrDefault() == "join")
	startup.OnClientPressed();

var commands = new BlockingCollection<string>();
// Console.ReadLine blocks, so it runs on its own thread; the end of input completes the collection
// so that the loop below can stop.
new Thread(() =>
{
	for (var line = Console.ReadLine(); line != null; line = Console.ReadLine())
		commands.Add(line);
	commands.CompleteAdding();
}) { IsBackground = true }.Start();

var clock = Stopwatch.StartNew();
long frame = 0, busyUntil = 0;
string held = null;
while (true)
{
	// A command taken at frame 100 with count 30 sets busyUntil to 130: frames 100 to 129 run with
	// its action held, and it is released before frame 130 takes the next command.
	while (frame >= busyUntil)
	{
		if (held != null)
			Input.ActionRelease(held);
		held = null;
		// IsCompleted holds only once input has ended and every queued command has been taken.
		if (commands.IsCompleted)
			return;
		if (!commands.TryTake(out var line))
			break;
		var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
		var frames = words.Length > 1 ? int.Parse(words[1]) : 1;
		switch (words.FirstOrDefault())
		{
			case null:
				break;
			case "quit":
				return;
			// status leaves busyUntil as it is, so it uses no frame and the next command is read
			// in the same frame.
			case "status":
				Console.WriteLine(Status());
				break;
			case "wait":
				busyUntil = frame + frames;
				break;
			default:
				Input.ActionPress(held = words[0]);
				busyUntil = frame + frames;
				break;
		}
	}
	tree.RunFrame();
	frame++;
	// Frame n is due at n/60 seconds: at frame 60 with 0.98 s elapsed it sleeps 20 ms, and a loop
	// running late skips sleeping until it catches up.
	var ahead = TimeSpan.FromSeconds(frame / 60.0) - clock.Elapsed;
	if (ahead > TimeSpan.Zero)
		Thread.Sleep(ahead);
}

// What the screen shows: this peer, each player and whose camera is current, and each drawn batch.
string Status()
{
	var nodes = All(tree.Root).ToList();
	var players = nodes.OfType<Player>().Select(p =>
		$" | player {p.Name} at {p.GlobalPosition}{(p.GetNode<Camera3D>("Camera3D").Current ? " camera" : "")}");
	var batches = nodes.OfType<MultiMeshInstance3D>().Select(m =>
		$" | {Path.GetFileName(m.Multimesh.Mesh?.ResourcePath)} {Path.GetFileName(m.MaterialOverride?.ResourcePath)} {m.Multimesh.VisibleInstanceCount}");
	return $"status peer {tree.Multiplayer.GetUniqueId()}{string.Concat(players)}{string.Concat(batches)}";
}

static IEnumerable<Node> All(Node node) => node.GetChildren().SelectMany(All).Prepend(node);

static T With<T>(T node, params Node[] children) where T : Node
{
	foreach (var child in children)
		node.AddChild(child);
	return node;
}

static MultiplayerSynchronizer Synchronizer(MultiplayerSynchronizer synchronizer, params string[] properties)
{
	foreach (var property in properties)
		synchronizer.ReplicationConfig.AddProperty(property);
	return synchronizer;
}

static MultiplayerSpawner Spawner(string name, string spawnPath, string scene)
{
	var spawner = new MultiplayerSpawner { Name = name, SpawnPath = spawnPath };
	spawner.AddSpawnableScene(scene);
	return spawner;
}
