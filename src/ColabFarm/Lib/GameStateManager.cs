/*
 * Holds the shared terrain state for a Godot multiplayer session as a node. The server generates
 * the whole map once. Encoded quadrants pass through TerrainBinary or TerrainInitLoader into the
 * private TerrainUpdater, which decodes each one and stores it by quadrant number in FullTerrain.
 * Clients get an empty FullTerrain when LoadCuadrantRpc reaches them and fill it one quadrant at a
 * time. Changes are announced through OnTerrainContainerChanged, which receives the last decoded
 * quadrant and the whole map.
 */
using ColabFarm.Lib.Model;
using ColabFarm.Lib.TerrainOperations;
using Godot;
using System.Linq;

namespace ColabFarm.Lib;

public partial class GameStateManager : Node
{
	private object _locker = new object();
	public delegate void OnTerrainContainerChangedEventHandler(TerrainInfoContainer info, FullTerrainContainer fullTerrainInfo);
	public event OnTerrainContainerChangedEventHandler OnTerrainContainerChanged;

	public static GameStateManager Instance { get; private set; } = new GameStateManager();
	private TerrainInfoContainer _container;
	private int _numberOfCuadrants;
	private byte[] _containerBinary;

	public byte[] TerrainBinary
	{
		get
		{
			lock (_locker)
			{
				return TerrainUpdater;
			}
		}
		set
		{
			lock (_locker)
			{
				TerrainUpdater = value;
			}
			// The event is queued with CallDeferred after the lock is released, so handlers run
			// later in Godot's main loop and not while _locker is held.
			CallDeferred(nameof(InvokeOnTerrainContainerChanged));
		}
	}

	public byte[] TerrainInitLoader
	{
		get
		{
			lock (_locker)
			{
				return TerrainUpdater;
			}
		}
		set
		{
			lock (_locker)
			{
				TerrainUpdater = value;
			}
			if (FullTerrain != null && _container != null && !Multiplayer.IsServer())
			{
				// FullTerrainInfo keys run from 0 and NumberOfCuadrants is the highest key, so
				// Count - 1 is compared with it. For example, with keys {0,1} and
				// NumberOfCuadrants 3, 1 < 3 is true, so quadrant 2 is requested; once key 3
				// arrives, the event fires instead.
				if ((FullTerrain.FullTerrainInfo.Keys.Count - 1) < NumberOfCuadrants)
				{
					CallLoadCuadrantRpc(FullTerrain.FullTerrainInfo.Keys.Order().Last() + 1);
				}
				else
				{
					CallDeferred(nameof(InvokeOnTerrainContainerChanged));
				}
			}
		}
	}

	public int NumberOfCuadrants { get => _numberOfCuadrants; set => _numberOfCuadrants = value; }
	private FullTerrainContainer FullTerrain { get; set; } = null!;

	private byte[] TerrainUpdater
	{
		get
		{
			return _containerBinary;
		}
		set
		{
			// A decoded quadrant is kept only once FullTerrain exists. An existing quadrant number
			// is overwritten rather than added again.
			_container = TerrainInfoContainer.Decode(value);
			if (FullTerrain != null && _container != null)
			{
				//Trocito de la tierra
				_container = TerrainInfoContainer.Decode(value);
				_containerBinary = value;
				if (FullTerrain.FullTerrainInfo.ContainsKey(_container!.Cuadrant))
				{
					FullTerrain.FullTerrainInfo[_container!.Cuadrant] = _container;
				}
				else
				{
					FullTerrain.FullTerrainInfo.Add(_container!.Cuadrant, _container);
				}
			}
		}
	}

	public override void _Ready()
	{
	}

	public override void _EnterTree()
	{
	}

	public override void _ExitTree()
	{
	}

	private void InvokeOnTerrainContainerChanged()
	{
		OnTerrainContainerChanged?.Invoke(_container, FullTerrain);
	}

	public void LoadTerrain(int lastPlayerCuadrant)
	{
		// Only the server builds the map, and only the first time. Every caller still broadcasts
		// the load request afterwards.
		if (Multiplayer.IsServer() && FullTerrain == null)
		{
			FullTerrain = new TerrainGenerator().GetTerrain();
			TerrainInfoContainer firstCuadrantInfo = FullTerrain.FullTerrainInfo[lastPlayerCuadrant];
			TerrainBinary = TerrainInfoContainer.Encode(firstCuadrantInfo);
		}
		CallLoadCuadrantRpc(lastPlayerCuadrant);
	}

	public void CallLoadCuadrantRpc(int i)
	{
		// Both calls reach every peer and, because of CallLocal, also run on the sender.
		Rpc(MethodName.LoadCuadrantRpc, i);
		Rpc(MethodName.SendFullTerrainCuadrantCount);
	}

	[Rpc(MultiplayerApi.RpcMode.AnyPeer, CallLocal = true, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
	protected void SendFullTerrainCuadrantCount()
	{
		if (Multiplayer.IsServer())
		{
			// Max throws on an empty key set. With the generated map (keys 0–3), this sets
			// NumberOfCuadrants to 3.
			var highestCuadrant = FullTerrain.FullTerrainInfo.Keys.Max();
			if (NumberOfCuadrants != highestCuadrant)
			{
				NumberOfCuadrants = highestCuadrant;
			}
		}
	}

	[Rpc(MultiplayerApi.RpcMode.AnyPeer, CallLocal = true, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
	protected void LoadCuadrantRpc(int i)
	{
		if (Multiplayer.IsServer())
		{
			if (FullTerrain != null && FullTerrain.FullTerrainInfo.TryGetValue(i, out TerrainInfoContainer firstCuadrantInfo))
			{
				TerrainInitLoader = TerrainInfoContainer.Encode(firstCuadrantInfo);
			}
		}
		else
		{
			if (FullTerrain == null)
			{
				FullTerrain = new FullTerrainContainer();
			}
		}
	}
	public void CallPlaceObjRpc(int terrainId, int objType)
	{
		Rpc(MethodName.PlaceObjRpc, terrainId, objType);
	}

	[Rpc(MultiplayerApi.RpcMode.AnyPeer, CallLocal = true, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
	protected void PlaceObjRpc(int terrainId, int objType)
	{
		if (Multiplayer.IsServer())
		{
			var cuadrant = 0;
			// Every quadrant is scanned for the id. If none matches, cuadrant stays 0 and quadrant
			// 0 is re-encoded unchanged.
			foreach (var item in FullTerrain.FullTerrainInfo.Keys)
			{
				var resource = FullTerrain.FullTerrainInfo[item].TerrainInfo.FirstOrDefault(x => x.Id == terrainId);
				if (resource != null)
				{
					resource.TypeId = (TerrainObjType)objType;
					cuadrant = item;
				}
			}
			TerrainBinary = TerrainInfoContainer.Encode(FullTerrain.FullTerrainInfo[cuadrant]);
		}
	}
}
