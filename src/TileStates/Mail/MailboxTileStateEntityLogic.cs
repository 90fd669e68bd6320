/*
 * Backs a mailbox tile with an entity that tracks the tile's configuration, variant and placement
 * for the painter and handles alt-click mail checks. PostUpdate re-reads the tile each step: a
 * changed configuration with the same canonical configuration is adopted, anything else removes
 * the entity, and variant, bottom center and subvoxel offset are refreshed. Any change sets
 * _needsStore. Store then writes all state with an incremented revision, and Restore skips a blob
 * whose revision it has already applied. Look tracking keeps _lookedAt true for one PreUpdate
 * after the last BeingLookedAt call.
 */
using Plukit.Base;
using Dornenor.EntityActions;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.Notifications;
using Dornenor.TileStates;
using Dornenor.Tiles;

namespace Dornenor.TileStates.Mail
{
    public class MailboxTileStateEntityLogic : TileStateEntityLogic {
		private TileConfiguration _configuration;
		private bool _done;

		//Render
		private bool _lookedAt;
		/// <summary>
		/// Lets _lookedAt survive one PreUpdate: a look sets both flags, the next PreUpdate keeps
		/// _lookedAt but clears this flag, and the one after clears _lookedAt unless another look
		/// came in.
		/// </summary>
		private bool _lookedAtLinger;
		private uint _variant;
		/// <summary>
		/// Null until PostUpdate has first read the tile; GetBottomCenter then falls back to a
		/// value computed without the subvoxel offset.
		/// </summary>
		private Vector3D? _bottomCenter;
		private Vector3F _tileSubvoxelOffset;

		//EntityState Change
		private long _revision = 0;
		/// <summary>
		/// Starts true so the first Store always writes a full blob.
		/// </summary>
		private bool _needsStore = true;

		public MailboxTileStateEntityLogic(Entity entity) : base(entity) {
			Entity.Physics.PriorityChunkRadius(0, ChunkFetchKind.NonPlayerEntityChunkRadiusHint, EntityId.NullEntityId);
		}

        public Vector3F TileOffset()
        {
            return _configuration.PositionAdjustment(Location, 0);
        }

        public override void Interact(Entity user, EntityUniverseFacade facade, ControlState main, ControlState alt) {
            // On an alt click, a player with mail gets the check-mail action queued; one with no
            // mail gets the no-mail notification instead.
            if (alt.DownClick)
            {
                if (user.PlayerEntityLogic.MailCount > 0)
                    user.Logic.ActionFacade.NextAction(CheckMailEntityAction.KindCode());
                else
                {
                    var notification = GameContext.NotificationDatabase.CreateNotificationFromCode("dornenor.notifications.mail.NoMail", user.Step, NotificationParams.EmptyParams, false);
                    user.PlayerEntityLogic.ShowNotification(notification);
                }
            }
        }

        public override bool CanChangeActiveItem() {
            return true;
        }

		public override bool Interactable() {
			return true;
		}

		public override string AltInteractVerb() {
			return "controlHint.verb.Check";
		}

		public Vector3I GetLocation() {
			return Location;
		}

		public uint GetVariant() {
			return _variant;
		}

		public TileConfiguration GetTileConfig() {
			return _configuration;
		}

		public Vector3F GetTileSubvoxelOffset() {
			return _tileSubvoxelOffset;
		}

		public override bool IsLingering() {
			return _done;
		}

		/// <summary>
		/// Clears the done flag and schedules a store only when it was set, so repeated calls cost
		/// no extra writes.
		/// </summary>
		public override void KeepAlive() {
			if (_done) {
				_done = false;
				_needsStore = true;
			}
		}

		public override void BeingLookedAt(Entity entity) {
			KeepAlive();
			_lookedAt = true;
			_lookedAtLinger = true;
		}

		public override bool IsBeingLookedAt() {
			return _lookedAt;
		}

		public override void PreUpdate(Timestep timestep, EntityUniverseFacade universe) {
			// Example: BeingLookedAt before step 1; step 1 keeps _lookedAt true and clears the
			// linger flag; step 2, with no new look, clears _lookedAt.
			if (!_lookedAtLinger) _lookedAt = false;
			_lookedAtLinger = false;
		}

		public override void Update(Timestep timestep, EntityUniverseFacade universe) {
			
		}

		public override void PostUpdate(Timestep timestep, EntityUniverseFacade universe) {
			Tile tile;

			if (universe.ReadTile(Location, TileAccessFlags.None, ChunkFetchKind.LivingWorld, EntityId.NullEntityId, out tile)) {
				if (tile.Configuration != _configuration) {
					// A different configuration sharing the same canonical configuration counts as
					// the same mailbox, so it is adopted rather than ending the entity.
					if (tile.Configuration.CanonicalConfiguration == _configuration.CanonicalConfiguration) {
						_configuration = tile.Configuration;
						if (_configuration.Disposed)
							throw new System.ObjectDisposedException("TileConfiguration");
						_needsStore = true;
					} else {
						// A tile of any other kind removes this entity at once, and the rest of
						// the refresh is skipped.
						universe.RemoveEntity(Entity.Id);
						return;
					}
				}

                uint variant = tile.Variant();
				if (_variant != variant) {
	                _variant = tile.Variant();
					_needsStore = true;
				}

				Vector3F tileOffset;
				universe.TileOffset(tile, Location, TileAccessFlags.None, ChunkFetchKind.LivingWorld, EntityId.NullEntityId, out tileOffset, 0);

	            // The bottom center includes the tile's current subvoxel offset, and it is saved
	            // only when it changes.
	            Vector3D tileBottomCenter = _configuration.TileCenterBottom(Location, _variant) + tileOffset.ToVector3D();
				if (_bottomCenter != tileBottomCenter) {
					_bottomCenter = tileBottomCenter;
					_needsStore = true;
				}

				if (_tileSubvoxelOffset != tileOffset) {
					_tileSubvoxelOffset = tileOffset;
					_needsStore = true;
				}
			}
		}

		public override void Store() {
			// Nothing is written unless state changed since the last store, and each write bumps
			// the revision Restore compares against.
			if (_needsStore) {
				_needsStore = false;
				_revision++;
				_blob.SetLong("revision", _revision);
				base.Store();

				_blob.SetBool("done", _done);
				_blob.SetString("tile", _configuration.Code);
				_blob.FetchBlob("location").SetVector3I(Location);
				_blob.SetLong("variant", _variant);

				// The center key is deleted when no value exists yet, so Restore can turn it back
				// into null.
				if (_bottomCenter.HasValue) _blob.FetchBlob("center").SetVector3D(_bottomCenter.Value); else _blob.Delete("center");
				_blob.FetchBlob("offset").SetVector3F(_tileSubvoxelOffset);
			}
		}

		protected override void ActiveEmoteChanged() {
			_needsStore = true;
		}

		public override void Restore() {
			// A blob whose revision matches the one already applied is skipped; a blob without a
			// revision reads as -1, which differs from the starting revision of 0, so it is still
			// restored.
			if ((int)_blob.GetLong("revision", -1) == _revision) return;
			_revision = (int)_blob.GetLong("revision", -1);

			base.Restore();
			_done = _blob.GetBool("done");

			_configuration = GameContext.TileDatabase.GetTileConfiguration(_blob.GetString("tile"));
			Location = _blob.FetchBlob("location").GetVector3I();
			_variant = (uint) _blob.GetLong("variant");

			if (_blob.Contains("center"))
				_bottomCenter = _blob.GetBlob("center").GetVector3D();
			else
				_bottomCenter = null;

			// Without an offset key, the previous offset is kept.
			if (_blob.Contains("offset")) _tileSubvoxelOffset = _blob.FetchBlob("offset").GetVector3F();
		}

		public override void Construct(Blob arguments, EntityUniverseFacade entityUniverseFacade) {
			_configuration = GameContext.TileDatabase.GetTileConfiguration(arguments.GetString("tile"));
			Location = arguments.FetchBlob("location").GetVector3I();
			_variant = (uint) arguments.GetLong("variant");
			Entity.Physics.Construct(arguments.FetchBlob("position").GetVector3D(), arguments.FetchBlob("velocity").GetVector3D());
			Entity.Physics.MakePhysicsless();
		}

		/// <summary>
		/// Before PostUpdate has run, this gives the configuration's bottom center without any
		/// subvoxel offset.
		/// </summary>
		public Vector3D GetBottomCenter() {
			if (_bottomCenter != null)
				return _bottomCenter.Value;
			
			return _configuration.TileCenterBottom(Location, _variant);
		}

		public bool BottomCenterValid() {
			return _bottomCenter != null;
		}

		public override bool IsPersistent() {
			return true;
		}

		public override void StorePersistenceData(Blob data) {
			base.StorePersistenceData(data);

			var construct = data.FetchBlob("constructData");
			construct.SetString("tile", _configuration.Code);
			construct.FetchBlob("location").SetVector3I(Location);
			construct.SetLong("variant", _variant);
			construct.FetchBlob("position").SetVector3D(Entity.Physics.Position);
			construct.FetchBlob("velocity").SetVector3D(Entity.Physics.Velocity);
			data.SetBool("done", _done);
		}

		public override void RestoreFromPersistedData(Blob data, EntityUniverseFacade facade) {
			Entity.Construct(data.GetBlob("constructData"), facade);
			base.RestoreFromPersistedData(data, facade);
			_done = data.GetBool("done");
			// Forces the restored state to be written on the next Store.
			NeedsStore();
		}

		public override void Bind() {
		}

		protected void NeedsStore() {
			_needsStore = true;
		}
	}
}
