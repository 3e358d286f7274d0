// Stands in for the Godot engine: objects, nodes and the scene tree with its frame, as GodotSharp names them.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Godot;

public enum Error { Ok, Failed, CantCreate, CantConnect }

[AttributeUsage(AttributeTargets.Class)]
public class ToolAttribute : Attribute { }

[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
public class ExportAttribute : Attribute { }

[AttributeUsage(AttributeTargets.Method)]
public class RpcAttribute(MultiplayerApi.RpcMode mode = MultiplayerApi.RpcMode.Authority) : Attribute
{
	public MultiplayerApi.RpcMode Mode { get; } = mode;
	public bool CallLocal { get; set; }
	/// <summary>
	/// This defaults to Unreliable, the enum's first value, unlike GodotSharp, where it defaults to
	/// Reliable.
	/// </summary>
	public MultiplayerPeer.TransferModeEnum TransferMode { get; set; }
}

public class GodotObject
{
	private Dictionary<string, object> _meta;

	public void SetMeta(string name, object value) => (_meta ??= new())[name] = value;

	public object GetMeta(string name, object @default = null) => _meta != null && _meta.TryGetValue(name, out var value) ? value : @default;

	/// <summary>Runs the method by name at the end of the frame.</summary>
	public void CallDeferred(string method, params object[] args) => SceneTree.Deferred.Add(() => FindMethod(method).Invoke(this, args));

	internal MethodInfo FindMethod(string name) => GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
}

public class Node : GodotObject
{
	internal readonly List<Node> Children = new();
	internal SceneTree Tree;
	internal bool PhysicsProcessing = true;
	private Node _parent;
	private bool _readyNotified, _readyFirst = true;
	private int _authority = 1;

	public string Name { get; set; } = "";
	public string SceneFilePath { get; set; } = "";
	public MultiplayerApi Multiplayer => Tree?.Multiplayer;

	public virtual void _EnterTree() { }
	public virtual void _ExitTree() { }
	public virtual void _Ready() { }
	public virtual void _Process(double delta) { }
	public virtual void _PhysicsProcess(double delta) { }

	public void AddChild(Node node, bool forceReadableName = false)
	{
		if (node.Name == "")
			node.Name = node.GetType().Name;
		// Siblings may share a name here, and GetNodeOrNull finds the first of them; Godot instead
		// renames a clashing child to keep sibling names unique.
		node._parent = this;
		Children.Add(node);
		if (Tree == null)
			return;
		node.Enter(Tree);
		Tree.Multiplayer.ChildAdded(this, node);
		// A child added before its parent is ready gets its _Ready with the parent's.
		if (_readyNotified)
			node.Ready();
	}

	private void Enter(SceneTree tree)
	{
		Tree = tree;
		tree.Track(this, true);
		_EnterTree();
		foreach (var child in Children.ToArray())
			if (child.Tree == null)
				child.Enter(tree);
	}

	internal void Ready()
	{
		_readyNotified = true;
		foreach (var child in Children.ToArray())
			child.Ready();
		if (_readyFirst)
		{
			_readyFirst = false;
			_Ready();
		}
	}

	public void RemoveChild(Node node)
	{
		if (node.Tree != null)
			node.Exit();
		Children.Remove(node);
		node._parent = null;
	}

	private void Exit()
	{
		for (var i = Children.Count - 1; i >= 0; i--)
			Children[i].Exit();
		_ExitTree();
		Tree.Track(this, false);
		Tree = null;
	}

	internal void Collect(List<Node> nodes)
	{
		nodes.Add(this);
		foreach (var child in Children)
			child.Collect(nodes);
	}

	public Node GetParent() => _parent;

	public List<Node> GetChildren(bool includeInternal = false) => new(Children);

	public string GetPath() => _parent == null ? "/" + Name : _parent.GetPath() + "/" + Name;

	/// <summary>A path relative to this node ("A/B", "..", ".") or absolute ("/root/A").</summary>
	public Node GetNodeOrNull(string path)
	{
		var node = this;
		if (path.StartsWith('/'))
		{
			while (node._parent != null)
				node = node._parent;
			path = path[(node.Name.Length + 2)..];
		}
		foreach (var part in path.Split('/', StringSplitOptions.RemoveEmptyEntries))
		{
			node = part == "." ? node : part == ".." ? node._parent : node.Children.Find(c => c.Name == part);
			if (node == null)
				return null;
		}
		return node;
	}

	public Node GetNode(string path)
	{
		var node = GetNodeOrNull(path);
		if (node == null)
			GD.PrintErr($"ERROR: Node not found: \"{path}\" (relative to \"{GetPath()}\").");
		return node;
	}

	public T GetNode<T>(string path) where T : class => (T)(object)GetNode(path);

	public bool HasNode(string path) => GetNodeOrNull(path) != null;

	/// <summary>Removed from its parent at the end of the frame.</summary>
	public void QueueFree() => SceneTree.Freed.Add(this);

	public void SetPhysicsProcess(bool enable) => PhysicsProcessing = enable;

	public int GetMultiplayerAuthority() => _authority;

	public void SetMultiplayerAuthority(int id, bool recursive = true)
	{
		_authority = id;
		if (recursive)
			foreach (var child in Children)
				child.SetMultiplayerAuthority(id, true);
	}

	public Error Rpc(string method, params object[] args) => Multiplayer.Rpc(this, method, args);
}

public class SceneTree
{
	public const double PhysicsStep = 1.0 / 60;
	internal static readonly List<Action> Deferred = new();
	internal static readonly List<Node> Freed = new();
	internal readonly HashSet<StaticBody3D> Bodies = new();
	internal (Vector3 Min, Vector3 Max, StaticBody3D Body)[] Boxes;
	private readonly List<Node> _nodes = new();
	private bool _nodesChanged;

	public SceneTree()
	{
		Multiplayer = new MultiplayerApi(this);
		Root.Tree = this;
		Root.Ready();
	}

	public Node Root { get; } = new() { Name = "root" };
	public MultiplayerApi Multiplayer { get; }

	/// <summary>One frame: messages in, physics and process steps, replication out, deferred calls, frees.</summary>
	public void RunFrame()
	{
		Multiplayer.Poll();
		if (_nodesChanged)
		{
			_nodes.Clear();
			Root.Collect(_nodes);
			_nodesChanged = false;
		}
		// Both steps run once a frame with the fixed 1/60 delta, unlike Godot, which passes
		// _Process the real frame time and may run physics zero or several times a frame.
		foreach (var node in _nodes)
			if (node.Tree == this && node.PhysicsProcessing)
				node._PhysicsProcess(PhysicsStep);
		foreach (var node in _nodes)
			if (node.Tree == this)
				node._Process(PhysicsStep);
		Multiplayer.Synchronize();
		for (var i = 0; i < Deferred.Count; i++)
			Deferred[i]();
		Deferred.Clear();
		// Queued nodes are only detached here and stay usable, unlike Godot, which frees them.
		foreach (var node in Freed)
			node.GetParent()?.RemoveChild(node);
		Freed.Clear();
	}

	internal void Track(Node node, bool entered)
	{
		_nodesChanged = true;
		if (node is StaticBody3D or CollisionShape3D)
			Boxes = null;
		if (node is StaticBody3D body)
			Track(Bodies, body, entered);
		Multiplayer.Track(node, entered);
	}

	internal static void Track<T>(HashSet<T> set, T item, bool entered)
	{
		if (entered)
			set.Add(item);
		else
			set.Remove(item);
	}
}
