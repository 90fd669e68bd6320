/*
 * Ties an interactable entity to a mail-writing tile. Update compares the tile now at Location
 * with the configuration captured at construction, and the first mismatch sets _done so that
 * PostUpdate removes the entity. Interact passes player clicks to WriteMailEntityAction through a
 * cookie. State round-trips two ways: Store/Restore use the entity blob, and StorePersistenceData
 * writes the same keys Construct reads, so Construct (or Restore) must have set _configuration
 * before either save runs.
 */
using Plukit.Base;
using Dornenor.EntityActions;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.TileStates;
using Dornenor.Tiles;

namespace Dornenor.TileStates.Mail
{
    /// <summary>
    /// The writing desk: interacting opens the mail counter, where letters are written.
    /// </summary>
    internal class MailWriterTileStateEntityLogic : TileStateEntityLogic {
		/// <summary>
		/// Becomes true only in Update or on restore and is never cleared there; once set,
		/// IsLingering reports true and PostUpdate removes the entity.
		/// </summary>
		private bool _done;
		/// <summary>
		/// Refreshed from the tile on each Update while the configuration still matches, so after
		/// _done it keeps the last matching value.
		/// </summary>
		private uint _variant;
		private TileConfiguration _configuration;

		public MailWriterTileStateEntityLogic(Entity entity) : base(entity) {
			Entity.Physics.PriorityChunkRadius(0, ChunkFetchKind.NonPlayerEntityChunkRadiusHint, EntityId.NullEntityId);
		}

		public override bool IsLingering() {
			return _done;
		}

		public override void KeepAlive() {
		}

		public override void BeingLookedAt(Entity entity) {
		}

		public override bool IsBeingLookedAt() {
			return false;
		}

		public override void PreUpdate(Timestep timestep, EntityUniverseFacade facade) {
		}

		/// <summary>
		/// Opens the mail counter through WriteMailEntityAction. A main click while holding a
		/// letter posts that letter first (the "consume" cookie); an alt click only opens the
		/// counter.
		/// </summary>
		public override void Interact(Entity user, EntityUniverseFacade facade, ControlState main, ControlState alt) {
			// Entities without player logic, which have no action facade, are ignored.
			if (user.PlayerEntityLogic == null) return;
			// The main click wins only when the active item is a PhysicalMailItem; a main click
			// with any other item falls through to the alt test, and with no alt click nothing
			// happens.
			if (main.DownClick && user.Inventory != null && user.Inventory.ActiveItem().Item is PhysicalMailItem) {
				// The cookie is set before the action is queued, so the value is already in place
				// when the action runs.
				user.PlayerEntityLogic.ActionFacade.SetActionCookie("consume", true);
				user.PlayerEntityLogic.ActionFacade.NextAction(WriteMailEntityAction.KindCode());
			} else if (alt.DownClick) {
				user.PlayerEntityLogic.ActionFacade.SetActionCookie("consume", false);
				user.PlayerEntityLogic.ActionFacade.NextAction(WriteMailEntityAction.KindCode());
			}
		}

		public override bool CanChangeActiveItem() {
			return true;
		}

		public override void Update(Timestep timestep, EntityUniverseFacade universe) {
			Tile tile;

			// Both reads must succeed; if either fails, this tick changes nothing, so an
			// unreadable location never marks the entity done.
			if (!universe.ReadTile(Location, TileAccessFlags.None, ChunkFetchKind.LivingWorld, EntityId.NullEntityId, out tile)) {
				return;
			}

			Vector3F offset;

			if (!universe.TileOffset(Location, TileAccessFlags.None, ChunkFetchKind.LivingWorld, EntityId.NullEntityId, out offset)) {
				return;
			}

			// A replaced or broken tile marks the entity done, and PostUpdate removes it.
			if (_configuration != tile.Configuration) {
				_done = true;
			} else {
				_variant = tile.Variant();
			}
		}

		public override void PostUpdate(Timestep timestep, EntityUniverseFacade universe) {
			// Removal waits until PostUpdate, after every entity's Update for this tick has run.
			if (_done) universe.RemoveEntity(Entity.Id);
		}

		/// <summary>
		/// _configuration must already be set by Construct or Restore; a null one throws at .Code.
		/// </summary>
		public override void Store() {
			base.Store();
			_blob.FetchBlob("location").SetVector3I(Location);
			_blob.SetLong("variant", _variant);
			_blob.SetBool("done", _done);
			_blob.SetString("tile", _configuration.Code);
		}

		public override void Restore() {
			base.Restore();
			Location = _blob.FetchBlob("location").GetVector3I();
			// The uint is kept as a long, so the whole range survives; 4294967295 fits in a long
			// and casts back unchanged.
			_variant = (uint) _blob.GetLong("variant");
			_done = _blob.GetBool("done");

			// The configuration is looked up again by its code, so it is whatever the tile
			// database now registers under that code.
			_configuration = GameContext.TileDatabase.GetTileConfiguration(_blob.GetString("tile"));
		}

		/// <summary>
		/// Reads the same keys StorePersistenceData writes under constructData: tile, location,
		/// variant, position and velocity.
		/// </summary>
		public override void Construct(Blob arguments, EntityUniverseFacade entityUniverseFacade) {
			_configuration = GameContext.TileDatabase.GetTileConfiguration(arguments.GetString("tile"));
			Location = arguments.FetchBlob("location").GetVector3I();
			_variant = (uint) arguments.GetLong("variant");
			Entity.Physics.Construct(arguments.FetchBlob("position").GetVector3D(), arguments.FetchBlob("velocity").GetVector3D());
			Entity.Physics.MakePhysicsless();
		}

		public override void Bind() {
		}

		public TileConfiguration GetTileConfig() {
			return _configuration;
		}

		public override bool IsPersistent() {
			return true;
		}

		public override void StorePersistenceData(Blob data) {
			base.StorePersistenceData(data);
			// The entity is saved in the same construct format that Spawn uses, so a reload goes
			// through Construct.
			var construct = data.FetchBlob("constructData");
            construct.SetString("tile", _configuration.Code);
            construct.FetchBlob("location").SetVector3I(Location);
            construct.SetLong("variant", _variant);
			construct.FetchBlob("position").SetVector3D(Entity.Physics.Position);
			construct.FetchBlob("velocity").SetVector3D(Entity.Physics.Velocity);
			// _done lies outside constructData because Construct never reads it;
			// RestoreFromPersistedData sets it after construction.
			data.SetBool("done", _done);
		}

		public override void RestoreFromPersistedData(Blob data, EntityUniverseFacade facade) {
			// Construction runs first, so the base restore and _done are applied to an entity
			// whose configuration and location are already set.
			Entity.Construct(data.GetBlob("constructData"), facade);
			base.RestoreFromPersistedData(data, facade);
			_done = data.GetBool("done");
		}

		public override bool Interactable() {
			return true;
		}
	}
}
