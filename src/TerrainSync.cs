/*
 * Exposes the GameStateManager singleton's terrain bytes and quadrant count as exported properties
 * of this MultiplayerSynchronizer, storing nothing in the node itself.
 */
using Godot;
using ColabFarm.Lib;

[Tool]
public partial class TerrainSync : MultiplayerSynchronizer
{
	[Export] public byte[] TerrainChunk { get => GameStateManager.Instance.TerrainBinary; set => GameStateManager.Instance.TerrainBinary = value; }

	[Export] public byte[] TerrainInitLoader { get => GameStateManager.Instance.TerrainInitLoader; set => GameStateManager.Instance.TerrainInitLoader = value; }


	[Export] public int NumberOfCuadrants { get => GameStateManager.Instance.NumberOfCuadrants; set => GameStateManager.Instance.NumberOfCuadrants = value; }
}
