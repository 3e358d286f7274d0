using Godot;
using ColabFarm.Lib;
using ColabFarm.Scripts;
namespace ColabFarm.Scripts;

[Tool]
public partial class Level : Node
{

	int frame = 0;
	public Node3D Players { get; set; }
	public MultiplayerSpawner PlayerSpawner { get; private set; }

	public override void _EnterTree()
	{
		// GameStateManager.Instance is attached under this node each time the level enters the
		// tree, and detached when it exits, so the singleton outlives the level.
		AddChild(GameStateManager.Instance);
	}

	public override void _ExitTree()
	{
		Multiplayer.PeerConnected -= AddPlayer;
		Multiplayer.PeerDisconnected -= RemovePlayer;
		RemoveChild(GameStateManager.Instance);

		PlayerSpawner.Spawned -= PlayerSpawned;
		PlayerSpawner.Despawned -= PlayerDespawned;
	}
	public override void _Ready()
	{
		Players = GetNode<Node3D>("Players");
		PlayerSpawner = GetNode<MultiplayerSpawner>("PlayerSpawner");

		PlayerSpawner.Spawned += PlayerSpawned;
		PlayerSpawner.Despawned += PlayerDespawned;

		GD.Print($"Authority: {GetMultiplayerAuthority()}");

		// Only the server adds and removes players; clients get them through the spawner, and the
		// editor, where this tool script also runs, adds none.
		if (Engine.IsEditorHint() || !Multiplayer.IsServer())
			return;

		Multiplayer.PeerConnected += AddPlayer;
		Multiplayer.PeerDisconnected += RemovePlayer;

		foreach (var id in Multiplayer.GetPeers())
		{
			AddPlayer(id);
		}
		// IsServer is always true here because of the early return above; the host is peer 1.
		if (!OS.HasFeature("dedicated_server") && Multiplayer.IsServer())
		{
			// Spawn the host player if not running as a dedicated server.
			AddPlayer(1);
		}

	}

	public void AddPlayer(long id)
	{
		GD.Print("Adding Player");
		Player character = GD.Load<PackedScene>("res://Prefabs/Player.tscn").Instantiate<Player>();
		character.PlayerID = (int)id;
		SetUpPlayer(character);

		// Passing true forces a readable name, which the spawner needs to replicate the node under
		// the same name.
		Players.AddChild(character, true);
		int terrainID = 0;
		GameStateManager.Instance.LoadTerrain(terrainID);

	}

	public void RemovePlayer(long id)
	{
		if (Players.HasNode($"{id}"))
		{
			Players.GetNode($"{id}").QueueFree();
		}
	}

	public override void _Process(double delta)
	{
	}

	private void PlayerDespawned(Node node)
	{
	}

	private void PlayerSpawned(Node node)
	{
		// Spawned fires on peers that receive a replicated player, so their copy gets the same
		// name and position as the server's.
		SetUpPlayer(node as Player);
	}

	private void SetUpPlayer(Player character)
	{
		// The node is named after the peer id so RemovePlayer can find it by that id.
		character.Name = $"{character.PlayerID}";
		// Every player, host or client, starts at (1, 2, 0) relative to the Players node.
		character.Transform = Transform3D.Identity.Translated(new Vector3(1f, 2f, 0f));
	}
}
