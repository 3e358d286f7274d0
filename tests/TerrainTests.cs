/*
 * Checks the terrain model without a running game. TerrainGenerator builds four quadrants of 144
 * tiles each, 576 in total. The radius queries keep only tiles strictly closer than the radius in
 * the X–Z plane. The containers' Encode and Decode must round-trip, turn null into empty bytes and
 * turn empty or null bytes back into null.
 */
using System.Collections.Generic;
using System.Linq;
using ColabFarm.Lib.Model;
using ColabFarm.Lib.TerrainOperations;
using Godot;
using Xunit;

namespace ColabFarm.Tests;

public class TerrainTests
{
	[Fact]
	public void GeneratorBuildsFourQuadrantsOfTwelveByTwelveTiles()
	{
		var terrain = new TerrainGenerator().GetTerrain();

		Assert.Equal([0, 1, 2, 3], terrain.FullTerrainInfo.Keys.Order());
		var tiles = terrain.FullTerrainInfo.Values.SelectMany(q => q.TerrainInfo).ToList();
		// Ids run 0 to 575 without gaps across the quadrants' tiles, in enumeration order.
		Assert.Equal(Enumerable.Range(0, 576), tiles.Select(t => t.Id));
		Assert.Equal(576, tiles.Select(t => (t.X, t.Z)).Distinct().Count());
		foreach (var (cuadrant, quadrant) in terrain.FullTerrainInfo)
		{
			Assert.Equal(cuadrant, quadrant.Cuadrant);
			Assert.Equal(144, quadrant.TerrainInfo.Length);
			// Quadrants 0 and 3 are dirt and quadrants 1 and 2 are grass.
			var kind = cuadrant is 0 or 3 ? TerrainObjType.Dirt : TerrainObjType.Grass;
			Assert.All(quadrant.TerrainInfo, t => Assert.Equal(kind, t.TypeId));
			// Spacing 2: quadrant 1 lies along +X, 2 along +Z, 3 across both.
			var corner = (cuadrant % 2 * 24, cuadrant / 2 * 24);
			Assert.Equal(corner, (quadrant.TerrainInfo.Min(t => t.X), quadrant.TerrainInfo.Min(t => t.Z)));
			// Twelve tiles two apart span 11 × 2 = 22 from each quadrant's corner.
			Assert.Equal((corner.Item1 + 22, corner.Item2 + 22), (quadrant.TerrainInfo.Max(t => t.X), quadrant.TerrainInfo.Max(t => t.Z)));
		}
	}

	[Fact]
	public void RadiusKeepsTilesStrictlyInsideAndIgnoresHeight()
	{
		// Quadrant 0 holds tiles at even X and Z from 0 to 22.
		var tiles = new TerrainGenerator().GetTerrain().FullTerrainInfo[0].TerrainInfo.ToList();

		// (2, 0) and (0, 2) lie at exactly radius 2, so only the tile under the position is inside.
		Assert.Equal([0], TerrainGenerator.GetTerrain(new Vector3(0, 50, 0), tiles, 2).Select(t => t.Id));

		// With radius 2.5, (0,0) reaches (0,2) and (2,0) but not (2,2), which is 2.83 away. (1,1)
		// reaches all four tiles at 1.41, and (22,22) likewise keeps (20,22) and (22,20) but drops
		// (20,20).
		var near = TerrainGenerator.GetTerrainForPositions(tiles, [new Vector3(0, 0, 0), new Vector3(1, 0, 1), new Vector3(22, 0, 22)], 2.5f);
		// A tile near two positions comes once.
		Assert.Equal([(0, 0), (0, 2), (2, 0), (2, 2), (20, 22), (22, 20), (22, 22)], near.Select(t => (t.X, t.Z)).Order());
	}

	[Fact]
	public void ContainersRoundTripAndEmptyStandsForNull()
	{
		var quadrant = new TerrainInfoContainer { Cuadrant = 2, TerrainInfo = [new TerrainInfo { X = 4, Y = 1, Z = 6, Id = 7, TypeId = TerrainObjType.Tree }] };

		var decoded = TerrainInfoContainer.Decode(TerrainInfoContainer.Encode(quadrant));
		Assert.Equal(2, decoded.Cuadrant);
		Assert.Equivalent(quadrant.TerrainInfo, decoded.TerrainInfo);

		var full = FullTerrainContainer.Decode(FullTerrainContainer.Encode(new FullTerrainContainer { FullTerrainInfo = new Dictionary<int, TerrainInfoContainer> { [2] = quadrant } }));
		Assert.Equal(7, full.FullTerrainInfo[2].TerrainInfo.Single().Id);

		// Encoding null gives empty bytes, and decoding empty or null bytes gives null.
		Assert.Empty(TerrainInfoContainer.Encode(null));
		Assert.Empty(FullTerrainContainer.Encode(null));
		Assert.Null(TerrainInfoContainer.Decode([]));
		Assert.Null(TerrainInfoContainer.Decode(null));
		Assert.Null(FullTerrainContainer.Decode([]));
	}
}
