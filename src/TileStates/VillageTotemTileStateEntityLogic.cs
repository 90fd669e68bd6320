/*
 * Logic for a village totem tile-state entity. It never lingers or reports being looked at, and it
 * queues the use-object action on an alt click. When used, it plays particles and a sound and
 * tells the director which entity touched the totem. It stays until the tile at its location
 * changes configuration, and it is not persistent.
 */
using Plukit.Base;
using Dornenor.Effects;
using Dornenor.EntityActions;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.Tiles;

namespace Dornenor.TileStates {
	class VillageTotemTileStateEntityLogic : TileStateEntityLogic, IUseObjectEntityCallback {
		/// <summary>
		/// Set in Construct or Restore from the tile code; PostUpdate compares the live tile
		/// against it.
		/// </summary>
		TileConfiguration _configuration;

		public VillageTotemTileStateEntityLogic(Entity entity) : base(entity) {
			this.Entity.Physics.PriorityChunkRadius(0, ChunkFetchKind.NonPlayerEntityChunkRadiusHint, EntityId.NullEntityId);
		}

		public override bool IsLingering() {
			return false;
		}

		/// <summary>
		/// Empty because this entity never lingers, so there is no cleanup to cancel.
		/// </summary>
		public override void KeepAlive() {
		}

		public override void BeingLookedAt(Entity entity) {
			KeepAlive();
		}

		public override bool IsBeingLookedAt() {
			return false;
		}

		public override bool Interactable() {
			return false;
		}

		public override void Interact(Entity user, EntityUniverseFacade facade, ControlState main, ControlState alt) {
			// Only the press edge of the alt control queues UseObjectEntityAction.
			if (alt.DownClick) user.Logic.ActionFacade.NextAction(UseObjectEntityAction.KindCode());
		}
		public override bool CanChangeActiveItem() {
			return true;
		}
		public override void PreUpdate(Timestep timestep, EntityUniverseFacade universe) {
		}

		public override void Update(Timestep timestep, EntityUniverseFacade universe) {
		}

		public override void PostUpdate(Timestep timestep, EntityUniverseFacade universe) {
			Tile tile;
			// If the tile can't be read, the check is skipped. If the tile now has another
			// configuration, the totem tile was replaced and the entity removes itself. There is
			// no linger timer here.
			if (universe.ReadTile(Location, TileAccessFlags.None, ChunkFetchKind.LivingWorld, EntityId.NullEntityId, out tile) && tile.Configuration != this._configuration) {
				universe.RemoveEntity(Entity.Id);
			}
		}

		public override void Store() {
			base.Store();
			_blob.FetchBlob("location").SetVector3I(Location);
			_blob.SetString("tile", _configuration.Code);
		}

		public override void Restore() {
			base.Restore();
			Location = _blob.FetchBlob("location").GetVector3I();
			_configuration = GameContext.TileDatabase.GetTileConfiguration(_blob.GetString("tile"));
		}

		public override void Construct(Blob arguments, EntityUniverseFacade entityUniverseFacade) {
			_configuration = GameContext.TileDatabase.GetTileConfiguration(arguments.GetString("tile"));
			Location = arguments.FetchBlob("location").GetVector3I();
			Entity.Physics.Construct(arguments.FetchBlob("position").GetVector3D(), arguments.FetchBlob("velocity").GetVector3D());
			Entity.Physics.MakePhysicsless();
		}

		public override bool IsPersistent() {
			return false;
		}

		/// <summary>
		/// IsPersistent reports false, and both persistence methods throw once the base class has
		/// run.
		/// </summary>
		public override void StorePersistenceData(Blob data) {
			base.StorePersistenceData(data);
			throw new System.Exception("VillageTotem TSEs are not persistable!");
		}

		public override void RestoreFromPersistedData(Blob data, EntityUniverseFacade facade) {
			base.RestoreFromPersistedData(data, facade);
			throw new System.Exception("VillageTotem TSEs are not persistable!");
		}

		public override void Bind() {
		}

		/// <summary>
		/// Entity is the totem and entity is the user; the director is given both ids.
		/// </summary>
		public void UseObject(Entity entity, EntityUniverseFacade facade, Vector3I position) {
			BaseEffects.EmitParticles(Entity, "dornenor.particle.behavior.TotemInteract");
			BaseEffects.PlaySound(Entity, "dornenor.sounds.Twinkle", -1);
			ServerContext.DirectorFacade.TotemInteract(Entity.Id, entity.Id);
		}
	}
}
