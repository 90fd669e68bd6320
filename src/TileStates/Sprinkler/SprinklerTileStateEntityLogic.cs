using Plukit.Base;
using Dornenor.Core;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.Tiles;

namespace Dornenor.TileStates.Sprinkler
{
	/// <summary>
	/// Sprinkler entity. It registers its location with the farming database, which asks it each
	/// day for the soil it waters: the ground layer (one below the sprinkler) within Radius cells
	/// on X and Z, not counting the cell under the sprinkler. Whether a cell is waterable soil is
	/// decided by the farming code.
	/// </summary>
	public sealed class SprinklerTileStateEntityLogic : TileStateEntityLogic
	{
		public const int Radius = 1;

		private bool _done;
		private uint _variant;
		private TileConfiguration _configuration;

		public SprinklerTileStateEntityLogic(Entity entity) : base(entity)
		{
			Entity.Physics.PriorityChunkRadius(0, ChunkFetchKind.NonPlayerEntityChunkRadiusHint, EntityId.NullEntityId);
		}

		/// <summary>
		/// Adds the soil cells this sprinkler waters; false once the sprinkler is gone.
		/// </summary>
		public bool GetWaterableTilesList(Lyst<Vector3I> tiles)
		{
			if (_done || _configuration == null)
				return false;
			var soilLevel = Location.Y - 1;
			for (var z = -Radius; z <= Radius; z++)
			{
				for (var x = -Radius; x <= Radius; x++)
				{
					if (x == 0 && z == 0)
						continue;
					tiles.Add(new Vector3I(Location.X + x, soilLevel, Location.Z + z));
				}
			}
			return true;
		}

		public TileConfiguration GetTileConfig()
		{
			return _configuration;
		}

		public override bool IsLingering()
		{
			return _done;
		}

		public override void KeepAlive()
		{
		}

		public override void BeingLookedAt(Entity entity)
		{
		}

		public override bool IsBeingLookedAt()
		{
			return false;
		}

		public override void PreUpdate(Timestep timestep, EntityUniverseFacade facade)
		{
		}

		public override void Update(Timestep timestep, EntityUniverseFacade universe)
		{
			Tile tile;
			if (!universe.ReadTile(Location, TileAccessFlags.None, ChunkFetchKind.LivingWorld, EntityId.NullEntityId, out tile))
				return;
			// A replaced or broken tile marks the entity done; PostUpdate removes it and the
			// farming code drops the location on its next pass.
			if (_configuration != tile.Configuration)
				_done = true;
			else
				_variant = tile.Variant();
		}

		public override void PostUpdate(Timestep timestep, EntityUniverseFacade universe)
		{
			if (_done)
				universe.RemoveEntity(Entity.Id);
		}

		public override void Store()
		{
			base.Store();
			_blob.FetchBlob("location").SetVector3I(Location);
			_blob.SetLong("variant", _variant);
			_blob.SetBool("done", _done);
			_blob.SetString("tile", _configuration.Code);
		}

		public override void Restore()
		{
			base.Restore();
			Location = _blob.FetchBlob("location").GetVector3I();
			_variant = (uint)_blob.GetLong("variant");
			_done = _blob.GetBool("done");
			_configuration = GameContext.TileDatabase.GetTileConfiguration(_blob.GetString("tile"));
		}

		public override void Construct(Blob arguments, EntityUniverseFacade entityUniverseFacade)
		{
			_configuration = GameContext.TileDatabase.GetTileConfiguration(arguments.GetString("tile"));
			Location = arguments.FetchBlob("location").GetVector3I();
			_variant = (uint)arguments.GetLong("variant");
			Entity.Physics.Construct(arguments.FetchBlob("position").GetVector3D(), arguments.FetchBlob("velocity").GetVector3D());
			Entity.Physics.MakePhysicsless();
			if (GameContext.FarmingDatabase != null)
				GameContext.FarmingDatabase.AddSprinkler(Location);
		}

		public override void Bind()
		{
		}

		public override bool IsPersistent()
		{
			return true;
		}

		public override void StorePersistenceData(Blob data)
		{
			base.StorePersistenceData(data);
			var construct = data.FetchBlob("constructData");
			construct.SetString("tile", _configuration.Code);
			construct.FetchBlob("location").SetVector3I(Location);
			construct.SetLong("variant", _variant);
			construct.FetchBlob("position").SetVector3D(Entity.Physics.Position);
			construct.FetchBlob("velocity").SetVector3D(Entity.Physics.Velocity);
			data.SetBool("done", _done);
		}

		public override void RestoreFromPersistedData(Blob data, EntityUniverseFacade facade)
		{
			Entity.Construct(data.GetBlob("constructData"), facade);
			base.RestoreFromPersistedData(data, facade);
			_done = data.GetBool("done");
		}

		public override bool Interactable()
		{
			return false;
		}

		public override void Interact(Entity entity, EntityUniverseFacade facade, ControlState main, ControlState alt)
		{
		}

		public override bool CanChangeActiveItem()
		{
			return true;
		}
	}
}
