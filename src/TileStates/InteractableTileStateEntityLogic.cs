/*
 * Server-side logic for a tile-state entity that sits on an interactable tile. It passes the alt
 * click to the tile's configured action and removes itself once nobody looks at it. BeingLookedAt
 * and KeepAlive refresh two look flags, which PreUpdate ages each tick. PostUpdate then starts a
 * linger timer and removes the entity after Constants.TileStateCleanupLinger. It removes the
 * entity at once if the tile at its location no longer has the same configuration.
 */
using System;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Effects;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.Tiles;

namespace Dornenor.TileStates {
	public sealed class InteractableTileStateEntityLogic : TileStateEntityLogic {
		TileConfiguration _configuration;
		private bool _done;
		/// <summary>
		/// The timestep at which _done was set; the cleanup countdown runs from it.
		/// </summary>
		private Timestep _linger;
		private bool _lookedAt;
		/// <summary>
		/// Set by KeepAlive and cleared by every PreUpdate, so _lookedAt lasts one extra tick
		/// without a refresh.
		/// </summary>
		private bool _lookedAtLinger;

		public InteractableTileStateEntityLogic(Entity entity) : base(entity) {
			this.Entity.Physics.PriorityChunkRadius(0, ChunkFetchKind.NonPlayerEntityChunkRadiusHint, EntityId.NullEntityId);
		}

		public Vector3F TileOffset() {
			return this._configuration.PositionAdjustment(this.Location, 0U);
		}

		public override void Interact(Entity entity, EntityUniverseFacade facade, ControlState main, ControlState alt) {
			// Only the press edge of the alt control queues an action, and that action is the one
			// the tile configuration names.
			if (alt.DownClick) entity.Logic.ActionFacade.NextAction(_configuration.InteractActionTrigger);
		}

		public override bool Interactable() {
			return true;
		}
		public override bool CanChangeActiveItem() {
			return true;
		}

		public override bool IsLingering() {
			return this._done;
		}

		/// <summary>
		/// Cancels a pending cleanup: with _done false, PostUpdate restarts the linger timer the
		/// next time the entity is not looked at.
		/// </summary>
		public override void KeepAlive() {
			this._done = false;
			this._lookedAt = true;
			this._lookedAtLinger = true;
		}

		public override void BeingLookedAt(Entity entity) {
			this.KeepAlive();
		}

		public override bool IsBeingLookedAt() {
			return this._lookedAt;
		}

		/// <summary>
		/// Example: KeepAlive in tick 1 leaves both flags true. PreUpdate in tick 2 keeps _lookedAt
		/// but clears the linger flag. Without another call, PreUpdate in tick 3 clears _lookedAt.
		/// </summary>
		public override void PreUpdate(Timestep timestep, EntityUniverseFacade universe) {
			if (!this._lookedAtLinger) this._lookedAt = false;
			this._lookedAtLinger = false;
		}

		public override void Update(Timestep timestep, EntityUniverseFacade universe) {
		}

		public override void PostUpdate(Timestep timestep, EntityUniverseFacade universe) {
			Tile tile;
			// If the tile can't be read, the check is skipped. A different configuration means the
			// tile was replaced, so the entity goes at once.
			if (universe.ReadTile(Location, TileAccessFlags.None, ChunkFetchKind.LivingWorld, EntityId.NullEntityId, out tile) && tile.Configuration != _configuration) {
				universe.RemoveEntity(Entity.Id);
				return;
			}

			if (!_done && !_lookedAt) {
				_done = true;
				_linger = timestep;
			}

			if (_done && timestep - _linger >= Constants.TileStateCleanupLinger) {
				universe.RemoveEntity(Entity.Id);
			}
		}

		public override void Store() {
			base.Store();
			_blob.SetBool("done", _done);
			_blob.SetString("tile", _configuration.Code);
			_blob.FetchBlob("location").SetVector3I(Location);
			_blob.SetTimestep("linger", _linger);
		}

		public override void Restore() {
			base.Restore();
			_done = _blob.GetBool("done");
			_configuration = GameContext.TileDatabase.GetTileConfiguration(_blob.GetString("tile"));
			Location = _blob.FetchBlob("location").GetVector3I();
			_linger = _blob.GetTimestep("linger");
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

		public override void StorePersistenceData(Blob data) {
			base.StorePersistenceData(data);
			throw new Exception("Interactable TSEs are not persistable!");
		}

		public override void RestoreFromPersistedData(Blob data, EntityUniverseFacade facade) {
			base.RestoreFromPersistedData(data, facade);
			throw new Exception("Interactable TSEs are not persistable!");
		}

		public override void Bind() {}

		public override string AltInteractVerb() {
			// _configuration is null until Construct or Restore runs, hence the null check before
			// the base verb is used as a fallback.
			if (_configuration != null && !string.IsNullOrEmpty(_configuration.InteractVerb)) {
				return _configuration.InteractVerb;
			}
			return base.AltInteractVerb();
		}
	}
}
