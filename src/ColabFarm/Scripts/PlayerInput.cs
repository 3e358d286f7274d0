using Godot;

namespace ColabFarm.Scripts;
[Tool]
public partial class PlayerInput : MultiplayerSynchronizer
{
    [Export] public Vector3 InputDirection { get; set; } = Vector3.Zero;
    [Export] public bool Jumping { get; set; }

    private Camera3D playerCamera;

    public override void _Ready()
    {
        playerCamera = GetParent().GetNode<Camera3D>("Camera3D");
    }

    public override void _Process(double delta)
    {
        if (GetMultiplayerAuthority() == Multiplayer.GetUniqueId()) // if we are the player
        {
            // Placed after the authority check, so the editor skips input reading for the local
            // player.
            if (Engine.IsEditorHint()) return;

            // input direction
            var camBasis = playerCamera.GlobalTransform.Basis;
            Vector3 inputDir = (Input.GetActionStrength("move_right") - Input.GetActionStrength("move_left")) * camBasis.X; // right/left * camera orientation
            inputDir += (Input.GetActionStrength("move_backwards") - Input.GetActionStrength("move_forward")) * camBasis.Z; // back/forward * camera orientation
            // Dropping Y keeps a tilted camera from pushing the player up or down; normalizing
            // gives length 1, or zero when no key is held.
            inputDir.Y = 0;
            inputDir = inputDir.Normalized();

            InputDirection = inputDir;

            // other input

            if (Input.IsActionPressed("action")) // spyro jump lol
            {
                // CallLocal means the sender also sets Jumping, not only the remote peers.
                Rpc("Jump");
            }

            //including jump so it can be easily accessed in later stages


            if (Input.IsActionPressed("action")) // spyro jump lol
            {
                Rpc("Jump");
            }
        }
    }

    /// <summary>
    /// AnyPeer lets clients call this; Reliable keeps a jump from being dropped.
    /// </summary>
    [Rpc(MultiplayerApi.RpcMode.AnyPeer, CallLocal = true, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void Jump()
    {
        Jumping = true;
    }
}
