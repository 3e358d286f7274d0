// Stands in for the Godot engine: 3D nodes, plain box physics and the drawing nodes, as GodotSharp names them.
using System;
using System.Linq;

namespace Godot;

public class Node3D : Node
{
	private Transform3D _transform = Transform3D.Identity;

	/// <summary>A moving character carries no boxes; any other move has the boxes read anew.</summary>
	public Transform3D Transform
	{
		get => _transform;
		set
		{
			_transform = value;
			if (Tree != null && this is not CharacterBody3D)
				Tree.Boxes = null;
		}
	}

	private Vector3 ParentPosition => GetParent() is Node3D parent ? parent.GlobalPosition : Vector3.Zero;

	public Vector3 GlobalPosition
	{
		get => ParentPosition + Transform.Origin;
		set => Transform = new Transform3D { Basis = Transform.Basis, Origin = value - ParentPosition };
	}

	public Transform3D GlobalTransform => new() { Basis = Transform.Basis, Origin = GlobalPosition };
}

public class Control : Node
{
	public bool Visible { get; set; } = true;
	public void Hide() => Visible = false;
}

public class Camera3D : Node3D
{
	public bool Current { get; set; }
}

public class Shape3D : Resource { }

public class BoxShape3D : Shape3D
{
	public Vector3 Size { get; set; } = new(1, 1, 1);
}

public class CollisionShape3D : Node3D
{
	public Shape3D Shape { get; set; }
}

public class CollisionObject3D : Node3D
{
	public uint CollisionLayer { get; set; } = 1;
	public uint CollisionMask { get; set; } = 1;
}

public class PhysicsBody3D : CollisionObject3D { }

/// <summary>With a CollisionShape3D child that holds a BoxShape3D, an axis-aligned box.</summary>
public class StaticBody3D : PhysicsBody3D
{
	/// <summary>Read once after a body or transform changes, so a step over them all stays cheap.</summary>
	internal static (Vector3 Min, Vector3 Max, StaticBody3D Body)[] Boxes(SceneTree tree) => tree.Boxes ??= (
		from body in tree.Bodies
		from shape in body.Children.OfType<CollisionShape3D>()
		where shape.Shape is BoxShape3D
		let half = ((BoxShape3D)shape.Shape).Size * 0.5f
		select (shape.GlobalPosition - half, shape.GlobalPosition + half, body)).ToArray();
}

public class CharacterBody3D : PhysicsBody3D
{
	private bool _onFloor;

	public Vector3 Velocity { get; set; }

	public bool IsOnFloor() => _onFloor;

	/// <summary>Moves by Velocity for one physics step and stops on the top of a box that it comes down onto.</summary>
	public bool MoveAndSlide()
	{
		var from = GlobalPosition;
		var to = from + Velocity * (float)SceneTree.PhysicsStep;
		_onFloor = false;
		foreach (var (min, max, _) in StaticBody3D.Boxes(Tree))
		{
			if (to.X >= min.X && to.X <= max.X && to.Z >= min.Z && to.Z <= max.Z && from.Y >= max.Y && to.Y < max.Y)
			{
				to.Y = max.Y;
				_onFloor = true;
			}
		}
		GlobalPosition = to;
		return _onFloor;
	}
}

public class RayCast3D : Node3D
{
	public Vector3 TargetPosition { get; set; } = new(0, -1, 0);
	public bool CollideWithBodies { get; set; } = true;
	public bool CollideWithAreas { get; set; }
	public uint CollisionMask { get; set; } = 1;

	public bool IsColliding() => GetCollider() != null;

	/// <summary>The nearest box along the segment from the ray's position to TargetPosition.</summary>
	public GodotObject GetCollider()
	{
		var from = GlobalPosition;
		GodotObject nearest = null;
		var nearestAt = float.MaxValue;
		foreach (var (min, max, body) in StaticBody3D.Boxes(Tree))
		{
			if (!CollideWithBodies || (body.CollisionLayer & CollisionMask) == 0)
				continue;
			float enter = 0, leave = 1;
			foreach (var (start, step, low, high) in new[] {
				(from.X, TargetPosition.X, min.X, max.X), (from.Y, TargetPosition.Y, min.Y, max.Y), (from.Z, TargetPosition.Z, min.Z, max.Z) })
			{
				if (step == 0)
				{
					if (start < low || start > high)
						leave = -1;
					continue;
				}
				var a = (low - start) / step;
				var b = (high - start) / step;
				enter = Math.Max(enter, Math.Min(a, b));
				leave = Math.Min(leave, Math.Max(a, b));
			}
			if (enter <= leave && enter < nearestAt)
			{
				nearest = body;
				nearestAt = enter;
			}
		}
		return nearest;
	}
}

public class GeometryInstance3D : Node3D
{
	public Material MaterialOverride { get; set; }
}

public class MultiMesh : Resource
{
	public enum TransformFormatEnum { Transform2D, Transform3D }

	private Transform3D[] _transforms = [];

	public TransformFormatEnum TransformFormat { get; set; }

	public int InstanceCount
	{
		get => _transforms.Length;
		set => _transforms = new Transform3D[value];
	}

	public int VisibleInstanceCount { get; set; } = -1;
	public Mesh Mesh { get; set; }

	public void SetInstanceTransform(int instance, Transform3D transform) => _transforms[instance] = transform;
}

public class MultiMeshInstance3D : GeometryInstance3D
{
	public MultiMesh Multimesh { get; set; }
}
