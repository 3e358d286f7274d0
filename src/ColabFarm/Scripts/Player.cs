/*
 * Moves a networked character. On the peer holding its multiplayer authority, each physics tick
 * turns PlayerInput into velocity, slides the body and stores the result in SyncPosition. Other
 * peers ease the body toward SyncPosition. _Ready gives input authority to the peer numbered
 * PlayerID, so PlayerID must be set before the node enters the tree.
 */
using Godot;
using ColabFarm.Lib;
using ColabFarm.Lib.Model;

namespace ColabFarm.Scripts
{
	[Tool]
	public partial class Player : CharacterBody3D
	{
		private Vector3 velocity;
		private Vector3 hv = Vector3.Zero;
		private float vv;
		private Vector3 hdir = Vector3.Back;
		private float hspeed = 0;
		private float walkSpeed = 300;
		private float gravity = -9.8f;
		private float jumpVelocity = 3;
		private static Vector3 groundVector = Vector3.Up;
		private Camera3D cam;
		private int frame = 0;

		private int _id;

		public RayCast3D RayCaster { get; private set; }
		public PlayerInput PlayerInput { get; set; }
		public TerrainSync TerrainOperator { get; set; }
		[Export] public int PlayerID { get => _id; set => _id = value; }
		public Vector3 SyncPosition { get; private set; }

		public override void _Process(double delta)
		{

		}

		public override void _PhysicsProcess(double delta)
		{
			if (GetMultiplayerAuthority() == Multiplayer.GetUniqueId())
			{
				// Vertical speed is rebuilt from gravity every tick rather than accumulated, so an
				// added jump velocity lasts only the tick it is added.
				vv = (float)delta * gravity;
				hv = new Vector3(velocity.X, velocity.Y, velocity.Z);
				// Scaled per tick: at 60 ticks per second, 300 * 1/60 gives 5.
				hspeed = walkSpeed * (float)delta;

				var inputDirection = PlayerInput.InputDirection;



				if (PlayerInput.Jumping && IsOnFloor())
				{
					vv += jumpVelocity;
					if (RayCaster.IsColliding())
					{
						// The ray must hit a StaticBody3D that has an "Id" meta entry. The jump
						// then asks for a tree to be placed on that object.
						var id = (int)((StaticBody3D)RayCaster.GetCollider()).GetMeta("Id");
						GameStateManager.Instance.CallPlaceObjRpc(id, (int)TerrainObjType.Tree);
					}
				}
				// Cleared every tick, so one press triggers at most once.
				PlayerInput.Jumping = false;


				if (IsOnFloor())
				{
					if (inputDirection.Length() > 0.001)
					{
						// The last non-zero direction is kept so speed can drop to zero without
						// losing facing. In the air hv keeps the previous velocity.
						hdir = inputDirection;
					}
					else
					{
						hspeed = 0;
					}
					hv = hdir * hspeed;
				}

				velocity = hv + Vector3.Up * vv;
				Velocity = velocity;

				MoveAndSlide();
				SyncPosition = GlobalPosition;


			}
			else
			{
				// Halves the remaining gap each tick, for example 4 units away becomes 2, then 1.
				GlobalPosition = GlobalPosition.Lerp(SyncPosition, 0.5f);
			}


		}

		public override void _Ready()
		{
			// With [Tool], physics must not run inside the editor.
			SetPhysicsProcess(!Engine.IsEditorHint());
			cam = GetNode<Camera3D>("Camera3D");
			RayCaster = GetNode<RayCast3D>("RayCast3D");
			RayCaster.CollideWithBodies = true;
			RayCaster.CollideWithAreas = false;
			RayCaster.CollisionMask = 1;
			PlayerInput = GetNode<PlayerInput>("PlayerInput");
			PlayerInput.SetMultiplayerAuthority(_id, true);
			// Solo activar la camara si el jugador es el que se controla
			if (PlayerID == Multiplayer.GetUniqueId())
			{
				cam.Current = true;
			}
		}
	}
}
