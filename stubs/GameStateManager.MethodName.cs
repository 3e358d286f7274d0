// Stands in for what Godot's source generator writes for GameStateManager in the real build: its method names.
namespace ColabFarm.Lib;

public partial class GameStateManager
{
	public class MethodName
	{
		public const string LoadCuadrantRpc = "LoadCuadrantRpc";
		public const string SendFullTerrainCuadrantCount = "SendFullTerrainCuadrantCount";
		public const string PlaceObjRpc = "PlaceObjRpc";
	}
}
