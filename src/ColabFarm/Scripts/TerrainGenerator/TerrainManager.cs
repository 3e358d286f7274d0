/*
 * Draws terrain with three Godot MultiMesh layers (grass, dirt, trees) and keeps a fixed pool of
 * box colliders placed on terrain cells. AddTo must run first: it sizes every buffer, loads
 * materials and meshes, builds the collider pool, fills all layers from the given list and
 * attaches the nodes to the given parent. Afterwards UpdateTerrain (or Redraw) rewrites instance
 * transforms and visible counts, and UpdateColliderPosition moves pooled colliders onto cells.
 * Neither method resizes any buffer.
 */
using ColabFarm.Lib.Model;
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ColabFarm.Scripts.TerrainGenerator;

public class TerrainManager : IDisposable
{
	public int MaxNumPlayers { get; private set; }

	public int VisibleDistanceRadius { get; private set; }

    private BaseMaterial3D _materialGrass;

	private BaseMaterial3D _materialDirt;
	
    private MultiMeshInstance3D _dirt;

	private MultiMeshInstance3D _grass;

	private MultiMeshInstance3D _tree;

    private Node3D[] _colliderBuffer;

    private int floorDrawBufferSize;

    private int floorLogicBufferSize;

	private bool disposedValue;

    public void Redraw(List<TerrainInfo> terrain)
    {
		UpdateTerrain(terrain);
    }

    public void UpdateTerrain(List<TerrainInfo> terrain)
    {
		// Tree cells also go into the grass layer, so each tree cell gets a grass floor tile under
		// the tree mesh that BuildTrees places.
		BuildTerrain(_grass.Multimesh, terrain.Where(x => x.TypeId == TerrainObjType.Grass || x.TypeId == TerrainObjType.Tree));
		
		BuildTerrain(_dirt.Multimesh, terrain.Where(x => x.TypeId == TerrainObjType.Dirt));

        BuildTrees(_tree.Multimesh, terrain.Where(x => x.TypeId == TerrainObjType.Tree));
    }

	public void UpdateColliderPosition(List<TerrainInfo> terrain)
	{
        // Colliders are filled in list order. Pool entries past the end of the list keep their
        // earlier transform, meta and physics flag. A list longer than floorLogicBufferSize throws
        // IndexOutOfRangeException.
        int index = 0;
		foreach (var f in terrain)
		{
			var transform = Transform3D.Identity.Translated(new Vector3(f.X, f.Y, f.Z));
			_colliderBuffer[index].Transform = transform;
			_colliderBuffer[index].SetPhysicsProcess(true);
            // Stores the terrain Id on the collider node so it can be read back with
            // GetMeta("Id").
            _colliderBuffer[index].SetMeta("Id", f.Id);
            index++;
		}
    }

	public void AddTo(Node gameManager, List<TerrainInfo> terrain, int maxNumPlayers, int visibleDistanceRadius)
	{
		MaxNumPlayers = maxNumPlayers;
		VisibleDistanceRadius = visibleDistanceRadius;

        _materialGrass = GD.Load<BaseMaterial3D>("res://Material/grass_floor.tres");

		_materialDirt = GD.Load<BaseMaterial3D>("res://Material/dirt_floor.tres");

		// Example: radius 5 with 4 players gives 3 * 5 * 5 * 4 = 300 instances per layer and 300
		// pooled colliders.
		floorDrawBufferSize = 3 * visibleDistanceRadius * visibleDistanceRadius * maxNumPlayers;

        floorLogicBufferSize = floorDrawBufferSize;

		// Flooring
		_dirt = new MultiMeshInstance3D();
		_grass = new MultiMeshInstance3D();
		_tree = new MultiMeshInstance3D();

        _grass.Multimesh = new MultiMesh();
        _grass.Multimesh.TransformFormat = MultiMesh.TransformFormatEnum.Transform3D;
        _grass.Multimesh.InstanceCount = floorDrawBufferSize;
        // With -1, all instances are shown until BuildTerrain or BuildTrees sets the real count.
        _grass.Multimesh.VisibleInstanceCount = -1;
        _grass.Multimesh.Mesh = GD.Load<Mesh>("res://TerrainMesh/ground.tres");
        _grass.MaterialOverride = _materialGrass;
		
        _dirt.Multimesh = new MultiMesh();
        _dirt.Multimesh.TransformFormat = MultiMesh.TransformFormatEnum.Transform3D;
        _dirt.Multimesh.InstanceCount = floorDrawBufferSize;
        _dirt.Multimesh.VisibleInstanceCount = -1;
        _dirt.Multimesh.Mesh = GD.Load<Mesh>("res://TerrainMesh/ground.tres");
        _dirt.MaterialOverride = _materialDirt;

        _tree.Multimesh = new MultiMesh();
        _tree.Multimesh.TransformFormat = MultiMesh.TransformFormatEnum.Transform3D;
        _tree.Multimesh.InstanceCount = floorDrawBufferSize;
        _tree.Multimesh.VisibleInstanceCount = -1;
        _tree.Multimesh.Mesh = GD.Load<Mesh>("res://TerrainMesh/tree.tres");
        // The tree layer reuses the dirt material.
        _tree.MaterialOverride = _materialDirt;

		// The pool must exist before UpdateColliderPosition runs two lines below.
		BuildColliderBuffer(floorLogicBufferSize, gameManager);

		UpdateTerrain(terrain);
		UpdateColliderPosition(terrain);
		gameManager.AddChild(_grass);
        gameManager.AddChild(_dirt);
        gameManager.AddChild(_tree);
	}

	public void Dispose()
	{
		Dispose(true);
		GC.SuppressFinalize(this);
	}

	protected virtual void Dispose(bool disposing)
	{
		if (!disposedValue)
		{
			// Only sets the flag, so later calls do nothing.
			disposedValue = true;
		}
	}

	private void BuildTerrain(MultiMesh multimesh, IEnumerable<TerrainInfo> terrain)
	{
        int index = 0;
        foreach (var f in terrain)
        {
		    var transform = Transform3D.Identity.Translated(new Vector3(f.X, f.Y, f.Z));
            multimesh.SetInstanceTransform(index, transform);
			index++;
        }
		// Hides slots left from an earlier, longer list. Example: 10 cells then 7 leaves slots 7
		// to 9 with stale transforms that are not drawn.
		multimesh.VisibleInstanceCount = index;
    }

    private void BuildTrees(MultiMesh multimesh, IEnumerable<TerrainInfo> trees)
    {
        int index = 0;
        foreach (var t in trees)
        {
            // Trees sit 0.5 above the cell's Y, unlike floor tiles, which use it as is.
            var transform = Transform3D.Identity.Translated(new Vector3(t.X, t.Y + 0.5f, t.Z));
            multimesh.SetInstanceTransform(index, transform);
            index++;
        }
        multimesh.VisibleInstanceCount = index;
    }
	
	private Node3D AddStaticBody(Transform3D transform)
	{
		StaticBody3D staticBody = new StaticBody3D();
		CollisionShape3D collisionShape = new CollisionShape3D();
		BoxShape3D boxShape = new BoxShape3D();

		collisionShape.Shape = boxShape;

		// A 2 x 1 x 2 box centred on the body's origin.
		boxShape.Size = new Vector3(2f, 1.0f, 2f);

		staticBody.AddChild(collisionShape);

		staticBody.CollisionLayer = 1;
		staticBody.CollisionMask = 1;

		staticBody.Transform = transform;
		// The flag stays off while the body is parked. UpdateColliderPosition turns it on when it
		// assigns a cell.
		staticBody.SetPhysicsProcess(false);
		return staticBody;
    }

	private void BuildColliderBuffer(int bufferSize, Node gameManager)
	{
		var colliders = new List<Node3D>();
		for (int i = 0; i < bufferSize; i++)
		{
			// Each pooled collider waits at (0, -1, 0) until it is assigned a cell.
			var transform = Transform3D.Identity.Translated(new Vector3(0.0f, -1.0f, 0f));
			var staticBody = AddStaticBody(transform);
			colliders.Add(staticBody);
			gameManager.AddChild(staticBody);
        }
		_colliderBuffer = colliders.ToArray();
    }
}
