/*
 * Keeps local terrain meshes and colliders in step with shared game state. On each container
 * change it gathers every terrain piece and keeps those within MaxViewRadius of any player. It
 * then redraws the part near the local player and moves colliders for the whole kept set. The
 * handler is attached in _Ready and detached in _ExitTree.
 */
using Godot;
using ColabFarm.Scripts;
using ColabFarm.Scripts.TerrainGenerator;
using ColabFarm.Lib.Model;
using ColabFarm.Lib.TerrainOperations;
using ColabFarm.Lib;
using System.Linq;
using System.Collections.Generic;

[Tool]
public partial class TerrainDraw : Node3D
{
	[Export] public int NumMaxPlayers { get; set; } = 2;
	[Export] public int MaxViewRadius { get; set; } = 100;

	private Node3D Players { get; set; }
	private TerrainManager LocalTerrainManager { get; set; }

	public override void _ExitTree()
	{
		GameStateManager.Instance.OnTerrainContainerChanged -= OnTerrainChunkChanged;
	}

	public override void _Ready()
	{
		// A sibling node whose children are all cast to Player in UpdateGround.
		Players = GetParent().GetNode<Node3D>("Players");
		GameStateManager.Instance.OnTerrainContainerChanged += OnTerrainChunkChanged;
		LocalTerrainManager = new TerrainManager();
		LocalTerrainManager.AddTo(this, new List<TerrainInfo>(), NumMaxPlayers, MaxViewRadius);


	}

	private void OnTerrainChunkChanged(TerrainInfoContainer terrainInfo, FullTerrainContainer fullTerrainInfo)
	{
		if (terrainInfo == null) { return; }
		UpdateGround(fullTerrainInfo);
	}

	private void UpdateGround(FullTerrainContainer fullTerrain)
	{
		if (fullTerrain == null) { return; }

		// These are lazy queries, so they are enumerated again on each use below.
		var players = Players.GetChildren().Select(p => (Player)p);
		var currTerrainInfo = fullTerrain.FullTerrainInfo.Values.SelectMany(x => x.TerrainInfo);
		var terrainsToAdd = TerrainGenerator.GetTerrainForPositions(currTerrainInfo, players.Select(x => x.GlobalPosition), MaxViewRadius).ToList();

		var player = players.FirstOrDefault(x => x.PlayerID == Multiplayer.GetUniqueId());
		// Until the local player node exists, only colliders are updated.
		if (player != null)
		{
			LocalTerrainManager.Redraw(TerrainGenerator.GetTerrain(player.GlobalPosition, terrainsToAdd, MaxViewRadius).ToList());
		}
		LocalTerrainManager.UpdateColliderPosition(terrainsToAdd);
	}

}
