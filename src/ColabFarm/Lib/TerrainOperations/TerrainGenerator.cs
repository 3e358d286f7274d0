/*
 * Builds the starting terrain as four 12×12 quadrants of cells, and filters cells by their
 * horizontal distance to a point or to a set of points.
 */
using ColabFarm.Lib.Model;
using Godot;
using System.Collections.Generic;
using System.Linq;

namespace ColabFarm.Lib.TerrainOperations;

public class TerrainGenerator
{
	public FullTerrainContainer GetTerrain()
	{
		var fullTerrain = new FullTerrainContainer();
		var quadTerrainSize = 12;
		var idCounter = 0;
		var dist = 2;
		for (var c = 0; c < 4; c++)
		{
			var quadrantTerrain = new TerrainInfoContainer();
			var terrainInfoList = new List<TerrainInfo>();
			quadrantTerrain.Cuadrant = c;
			// Quadrant 1 shifts along X, quadrant 2 along Z, and quadrant 3 along both. Each
			// position is then scaled by dist. For example, with c=3, x=0 and z=0, the cell lands
			// at X=24, Z=24 and gets id 432 (3×144).
			var xSum = c == 1 || c == 3 ? quadTerrainSize : 0;
			var zSum = c == 2 || c == 3 ? quadTerrainSize : 0;
			var objType = c == 0 || c == 3 ? TerrainObjType.Dirt : TerrainObjType.Grass;
			for (var x = 0; x < quadTerrainSize; x++)
			{
				for (var z = 0; z < quadTerrainSize; z++)
				{
					terrainInfoList.Add(new TerrainInfo()
					{
						X = (x + xSum) * dist,
						Y = 0,
						Z = (z + zSum) * dist,
						Id = idCounter,
						TypeId = objType
					});
					idCounter++;
				}
			}
			quadrantTerrain.TerrainInfo = terrainInfoList.ToArray();
			fullTerrain.FullTerrainInfo.Add(c, quadrantTerrain);
		}

		return fullTerrain;
	}

	public static IEnumerable<TerrainInfo> GetTerrain(Vector3 position, List<TerrainInfo> fullTerrain, float radius)
	{
		foreach (var terrain in fullTerrain)
		{
			// Only X and Z are compared, using squared distances. A cell exactly at the radius is
			// excluded.
			if (Mathf.Pow(terrain.X - position.X, 2) + Mathf.Pow(terrain.Z - position.Z, 2) < Mathf.Pow(radius, 2))
			{
				yield return terrain;
			}
		}
	}

	public static IEnumerable<TerrainInfo> GetTerrainForPositions(IEnumerable<TerrainInfo> terrain, IEnumerable<Vector3> positions, float radius)
	{
		foreach (var terrainInfo in terrain)
		{
			// A cell is yielded once if any position is within the radius. Results are produced
			// lazily as the caller iterates.
			if (positions.Any(p => Mathf.Pow(terrainInfo.X - p.X, 2) + Mathf.Pow(terrainInfo.Z - p.Z, 2) < Mathf.Pow(radius, 2)))
			{
				yield return terrainInfo;
			}
		}
	}
}
