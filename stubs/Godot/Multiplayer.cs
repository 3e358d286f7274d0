// Stands in for the Godot engine's multiplayer, as GodotSharp names it. ENet is Godot's: here the peers talk over
// one TCP connection on loopback, one JSON line a message, read on a background thread and handled at the start
// of the next frame.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json;
using System.Threading;

namespace Godot;

public class MultiplayerPeer
{
	public enum TransferModeEnum { Unreliable, UnreliableOrdered, Reliable }
}

public class ENetConnection
{
	public enum CompressionMode { None, RangeCoder, Fastlz, Zlib, Zstd }

	/// <summary>Does nothing here.</summary>
	public void Compress(CompressionMode mode) { }
}

public class ENetMultiplayerPeer : MultiplayerPeer
{
	/// <summary>A peer's first line is its id; a line of null text is a peer that came or left.</summary>
	internal readonly ConcurrentQueue<(int Peer, string Line, StreamWriter Writer)> Inbox = new();
	internal readonly Dictionary<int, StreamWriter> Links = new();
	internal int UniqueId;
	internal bool IsServer;

	/// <summary>Null until CreateServer or CreateClient makes it, as in Godot.</summary>
	public ENetConnection Host { get; private set; }

	public Error CreateServer(int port)
	{
		// This stub listens for TCP on loopback only, unlike Godot's ENet server, which uses UDP
		// and binds to all addresses by default.
		var listener = new TcpListener(IPAddress.Loopback, port);
		try
		{
			listener.Start();
		}
		catch (SocketException)
		{
			GD.PrintErr($"ERROR: Cannot create a server on port {port}.");
			return Error.CantCreate;
		}
		Host = new();
		UniqueId = 1;
		IsServer = true;
		Background(() =>
		{
			while (true)
			{
				var client = listener.AcceptTcpClient();
				Background(() => Read(client, 0));
			}
		});
		return Error.Ok;
	}

	public Error CreateClient(string address, int port)
	{
		UniqueId = Random.Shared.Next(2, int.MaxValue);
		Host = new();
		try
		{
			// Here the connection is made at once and a refusal returns CantConnect, unlike Godot,
			// whose CreateClient returns Ok and reports failure later through the
			// connection_failed signal.
			var client = new TcpClient(address, port);
			Links[1] = Writer(client);
			Links[1].WriteLine(UniqueId);
			Background(() => Read(client, 1));
			return Error.Ok;
		}
		catch (SocketException)
		{
			return Error.CantConnect;
		}
	}

	private static void Background(ThreadStart work) => new Thread(work) { IsBackground = true }.Start();

	private static StreamWriter Writer(TcpClient client) => new(client.GetStream()) { AutoFlush = true };

	private void Read(TcpClient client, int peer)
	{
		try
		{
			var reader = new StreamReader(client.GetStream());
			if (peer == 0)
			{
				peer = int.Parse(reader.ReadLine()!);
				Inbox.Enqueue((peer, null, Writer(client)));
			}
			for (var line = reader.ReadLine(); line != null; line = reader.ReadLine())
				Inbox.Enqueue((peer, line, null));
		}
		catch (Exception e) when (e is IOException or ArgumentNullException) { }
		Inbox.Enqueue((peer, null, null));
	}
}

public class MultiplayerApi
{
	public enum RpcMode { Disabled, AnyPeer, Authority }

	public delegate void PeerConnectedEventHandler(long id);
	public delegate void PeerDisconnectedEventHandler(long id);

	private static readonly JsonSerializerOptions Json = new() { IncludeFields = true };
	private readonly SceneTree _tree;
	private readonly HashSet<MultiplayerSynchronizer> _synchronizers = new();
	private readonly HashSet<MultiplayerSpawner> _spawners = new();
	private readonly List<(MultiplayerSpawner Spawner, Node Node)> _spawned = new();

	internal MultiplayerApi(SceneTree tree) => _tree = tree;

	public event PeerConnectedEventHandler PeerConnected;
	public event PeerDisconnectedEventHandler PeerDisconnected;

	public MultiplayerPeer MultiplayerPeer { get; set; }

	private ENetMultiplayerPeer Net => MultiplayerPeer as ENetMultiplayerPeer;

	public bool IsServer() => Net == null || Net.IsServer;

	public int GetUniqueId() => Net?.UniqueId ?? 1;

	/// <summary>
	/// On a client this lists only the server, unlike Godot, where clients by default also learn of
	/// each other through the server.
	/// </summary>
	public int[] GetPeers() => Net?.Links.Keys.ToArray() ?? [];

	/// <summary>Sends to every client from the server, to the server from a client; calls locally with CallLocal.</summary>
	internal Error Rpc(Node node, string method, object[] args)
	{
		var target = node.FindMethod(method);
		var rpc = target?.GetCustomAttribute<RpcAttribute>();
		if (rpc == null)
		{
			GD.PrintErr($"ERROR: RPC '{method}' is not allowed on node {node.GetPath()}.");
			return Error.Failed;
		}
		// Every RPC goes over the same ordered TCP line whatever its TransferMode, and a client's
		// call reaches only the server, unlike Godot, which by default relays it to all peers.
		Send(["rpc", node.GetPath(), method, args]);
		if (rpc.CallLocal)
			target.Invoke(node, args);
		return Error.Ok;
	}

	private void Send(object[] message, StreamWriter only = null)
	{
		var line = JsonSerializer.Serialize(message, Json);
		foreach (var writer in only != null ? [only] : Net?.Links.Values.ToArray() ?? [])
		{
			try
			{
				writer.WriteLine(line);
			}
			catch (IOException) { }
		}
	}

	internal void Poll()
	{
		while (Net != null && Net.Inbox.TryDequeue(out var message))
		{
			if (message.Line != null)
				Receive(JsonDocument.Parse(message.Line).RootElement);
			else if (message.Writer != null)
			{
				// A new client first gets every live spawned node, in spawn order.
				foreach (var (spawner, node) in _spawned)
					Send(SpawnMessage(spawner, node), message.Writer);
				Net.Links[message.Peer] = message.Writer;
				PeerConnected?.Invoke(message.Peer);
			}
			else if (Net.Links.Remove(message.Peer))
				PeerDisconnected?.Invoke(message.Peer);
		}
	}

	private void Receive(JsonElement message)
	{
		var node = _tree.Root.GetNodeOrNull(message[1].GetString());
		switch (message[0].GetString())
		{
			case "rpc":
				var method = node?.FindMethod(message[2].GetString());
				// Any method with the attribute runs whatever its Mode and sender, unlike Godot,
				// which drops an Authority call that did not come from the node's authority.
				if (method?.GetCustomAttribute<RpcAttribute>() != null)
					method.Invoke(node, method.GetParameters().Select((p, i) => message[3][i].Deserialize(p.ParameterType, Json)).ToArray());
				break;
			case "sync":
				if (node is MultiplayerSynchronizer synchronizer)
					Apply(synchronizer, message[2]);
				break;
			case "spawn":
				var spawner = (MultiplayerSpawner)node;
				var spawned = GD.Load<PackedScene>(message[2].GetString()).Instantiate();
				spawned.Name = message[3].GetString();
				foreach (var values in message[4].EnumerateArray())
					Apply((MultiplayerSynchronizer)spawned.GetNode(values[0].GetString()), values[1]);
				spawner.GetNode(spawner.SpawnPath).AddChild(spawned);
				spawner.OnSpawned(spawned);
				break;
			case "despawn":
				var despawner = (MultiplayerSpawner)node;
				var despawned = despawner.GetNode(despawner.SpawnPath).GetNodeOrNull(message[2].GetString());
				if (despawned == null)
					break;
				despawner.OnDespawned(despawned);
				despawned.QueueFree();
				break;
		}
	}

	/// <summary>The replicated properties: paths "node:Property" relative to the synchronizer's RootPath.</summary>
	private static IEnumerable<(object Node, PropertyInfo Property)> Properties(MultiplayerSynchronizer synchronizer)
	{
		var root = synchronizer.GetNode(synchronizer.RootPath);
		foreach (var path in synchronizer.ReplicationConfig.Properties)
		{
			var node = root.GetNode(path[..path.LastIndexOf(':')]);
			yield return (node, node.GetType().GetProperty(path[(path.LastIndexOf(':') + 1)..]));
		}
	}

	private static object[] Values(MultiplayerSynchronizer synchronizer) =>
		Properties(synchronizer).Select(p => p.Property.GetValue(p.Node)).ToArray();

	private static void Apply(MultiplayerSynchronizer synchronizer, JsonElement values)
	{
		var i = 0;
		foreach (var (node, property) in Properties(synchronizer))
			property.SetValue(node, values[i++].Deserialize(property.PropertyType, Json));
	}

	/// <summary>Every frame each synchronizer's authority sends its values.</summary>
	internal void Synchronize()
	{
		if (Net == null || Net.Links.Count == 0)
			return;
		foreach (var synchronizer in _synchronizers)
			if (synchronizer.GetMultiplayerAuthority() == GetUniqueId())
				Send(["sync", synchronizer.GetPath(), Values(synchronizer)]);
	}

	private object[] SpawnMessage(MultiplayerSpawner spawner, Node node)
	{
		var synchronizers = new List<object[]>();
		void Add(Node inside)
		{
			if (inside is MultiplayerSynchronizer synchronizer)
				synchronizers.Add([inside == node ? "." : inside.GetPath()[(node.GetPath().Length + 1)..], Values(synchronizer)]);
			// A node spawned inside this one comes in a spawn of its own.
			foreach (var child in inside.Children)
				if (!_spawned.Exists(s => s.Node == child))
					Add(child);
		}
		Add(node);
		return ["spawn", spawner.GetPath(), node.SceneFilePath, node.Name, synchronizers.ToArray()];
	}

	/// <summary>On the server, a spawnable scene added under a spawner's SpawnPath goes to every client.</summary>
	internal void ChildAdded(Node parent, Node node)
	{
		var spawner = _spawners.FirstOrDefault(s => s.GetNodeOrNull(s.SpawnPath) == parent && s.Scenes.Contains(node.SceneFilePath));
		// Spawning here depends on the peer being the server, not on the spawner's multiplayer
		// authority as in Godot.
		if (spawner == null || !IsServer())
			return;
		_spawned.Add((spawner, node));
		Send(SpawnMessage(spawner, node));
	}

	internal void Track(Node node, bool entered)
	{
		if (node is MultiplayerSynchronizer synchronizer)
			SceneTree.Track(_synchronizers, synchronizer, entered);
		if (node is MultiplayerSpawner spawner)
			SceneTree.Track(_spawners, spawner, entered);
		var index = entered ? -1 : _spawned.FindIndex(s => s.Node == node);
		if (index < 0)
			return;
		Send(["despawn", _spawned[index].Spawner.GetPath(), node.Name]);
		_spawned.RemoveAt(index);
	}
}

public class MultiplayerSpawner : Node
{
	public delegate void SpawnedEventHandler(Node node);
	public delegate void DespawnedEventHandler(Node node);

	internal readonly List<string> Scenes = new();

	public event SpawnedEventHandler Spawned;
	public event DespawnedEventHandler Despawned;

	public string SpawnPath { get; set; } = "";

	public void AddSpawnableScene(string path) => Scenes.Add(path);

	internal void OnSpawned(Node node) => Spawned?.Invoke(node);

	internal void OnDespawned(Node node) => Despawned?.Invoke(node);
}

public class SceneReplicationConfig : Resource
{
	internal readonly List<string> Properties = new();

	public void AddProperty(string path, int index = -1) => Properties.Insert(index < 0 ? Properties.Count : index, path);
}

public class MultiplayerSynchronizer : Node
{
	public string RootPath { get; set; } = "..";
	public SceneReplicationConfig ReplicationConfig { get; set; } = new();
}
