// Stands in for the Godot engine: the math types of GodotSharp that the game calls.
using System;
using System.Globalization;

namespace Godot;

public struct Vector3
{
	public float X, Y, Z;

	public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }

	public static Vector3 Zero => new(0, 0, 0);
	public static Vector3 Up => new(0, 1, 0);
	public static Vector3 Back => new(0, 0, 1);

	public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
	public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
	public static Vector3 operator *(Vector3 v, float s) => new(v.X * s, v.Y * s, v.Z * s);
	public static Vector3 operator *(float s, Vector3 v) => v * s;

	public float Length() => MathF.Sqrt(X * X + Y * Y + Z * Z);
	public Vector3 Normalized() => Length() == 0 ? Zero : this * (1 / Length());
	public Vector3 Lerp(Vector3 to, float weight) => this + (to - this) * weight;
	public override string ToString() => string.Create(CultureInfo.InvariantCulture, $"({X}, {Y}, {Z})");
}

/// <summary>The columns X, Y and Z.</summary>
public struct Basis
{
	public Vector3 X, Y, Z;
	public static Basis Identity => new() { X = new(1, 0, 0), Y = new(0, 1, 0), Z = new(0, 0, 1) };
}

public struct Transform3D
{
	public Basis Basis;
	public Vector3 Origin;
	public static Transform3D Identity => new() { Basis = Basis.Identity };
	public Transform3D Translated(Vector3 offset) => new() { Basis = Basis, Origin = Origin + offset };
}

public static class Mathf
{
	public static float Pow(float x, float y) => MathF.Pow(x, y);
}
