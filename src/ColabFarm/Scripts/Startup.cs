/*
 * Starts a networked session from the menu: the host and client handlers each build an ENet peer
 * on PORT, enable range-coder compression and install it as this node's multiplayer peer, then
 * call StartGame. StartGame hides the interface, and only the server swaps the Level node's
 * children for the main scene.
 */
using Godot;


namespace ColabFarm.Scripts;
public partial class Startup : Node
{
    public int PORT { get; set; } = 5501;
    public string Server { get; set; } = "127.0.0.1";

    Node _level;
    Control _ui;


    public override void _Ready()
    {
        _level = GetNode<Node>("Level");
        _ui = GetNode<Control>("Interface");
    }

    public override void _Process(double delta)
    {

    }

    public void OnHostModePressed()
    {
        GD.Print("Hostmode");
        ENetMultiplayerPeer peer = new ENetMultiplayerPeer();
        // If the server cannot bind PORT, the handler returns before any peer is installed, and
        // the menu stays visible.
        if (peer.CreateServer(PORT) != Error.Ok)
            return;
        peer.Host.Compress(ENetConnection.CompressionMode.RangeCoder);
        Multiplayer.MultiplayerPeer = peer;
        StartGame();
    }

    public void OnClientPressed()
    {
        GD.Print("ClientMode");
        ENetMultiplayerPeer peer = new ENetMultiplayerPeer();
        peer.CreateClient(Server, PORT);
        peer.Host.Compress(ENetConnection.CompressionMode.RangeCoder);
        Multiplayer.MultiplayerPeer = peer;
        StartGame();
    }

    private void StartGame()
    {
        _ui.Hide();
        // A client has no further work here, so only the server loads the main scene.
        if (Multiplayer.IsServer())
            CallDeferred("ChangeLevel", GD.Load<PackedScene>("res://Scenes/mainscene.tscn"));
    }

    private void ChangeLevel(PackedScene scene)
    {
        // QueueFree removes the old children at the end of the frame, so for that frame they still
        // sit beside the new scene.
        foreach (Node child in _level.GetChildren())
        {
            child.QueueFree();
        }
        _level.AddChild(scene.Instantiate());
    }
}
