/*
 * Base class for tile-state entity logic. It keeps the entity, its tile location and a sticky
 * emote code. It stores that code either in the entity's logic sub-blob or in persistence data. It
 * can also check the tile at its location for a dispenser component. Subclasses supply lingering
 * and look-at handling through the abstract members.
 */
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Gatherables;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.Tiles;

namespace Dornenor.TileStates {
	public abstract class TileStateEntityLogic : EntityLogic {
		protected Blob _blob;
		private string _activeEmote = "";

		public Entity Entity { get; private set; }
		public Vector3I Location { get; protected set; }

		protected TileStateEntityLogic(Entity entity) {
			Entity = entity;
			// Store and Restore, here and in subclasses, read and write this sub-blob, so subclass
			// keys share it with activeEmote.
			_blob = entity.Blob.FetchBlob("logic");
		}

		public override Heading Heading() {
			return Core.Heading.Zero;
		}
		public override bool IsCollidable() {
			return false;
		}
		public virtual void UpdateWithData(Blob blob) {
		}

		public virtual void NotifyPlacedBy(Entity entity) {
		}

		public void SetActiveEmote(EmoteConfiguration emote) {
			// Only sticky emotes are recorded, and ActiveEmoteChanged fires only when the code
			// differs. Setting sticky emote a twice notifies once. A non-sticky emote leaves the
			// current one in place.
			if (emote.Sticky) {
				if (_activeEmote != emote.Code) {
					_activeEmote = emote.Code;
					ActiveEmoteChanged();
				}
			}
		}

		protected virtual void ActiveEmoteChanged() {
		}

		public override void StorePersistenceData(Blob data) {
			data.SetString("activeEmote", _activeEmote);
		}

		public override void RestoreFromPersistedData(Blob data, EntityUniverseFacade facade) {
			_activeEmote = data.GetString("activeEmote", "");
		}

		public override void Store() {
			_blob.SetString("activeEmote", _activeEmote);
		}

		public override void Restore() {
			_activeEmote = _blob.GetString("activeEmote", "");
		}

		public bool HasActiveEmote() {
			return !string.IsNullOrEmpty(this._activeEmote);
		}

		public string GetActiveEmote() {
			return this._activeEmote;
		}

		/// <summary>
		/// Returns false with a null component when the tile at Location can't be read or its
		/// configuration has no DispenserComponent.
		/// </summary>
		public bool HasDispenserComponent(EntityUniverseFacade universe, ChunkFetchKind kind, EntityId entityId, out DispenserComponent component) {
			component = null;
			Tile locationTile;
			if (!universe.ReadTile(Location, TileAccessFlags.None, kind, entityId, out locationTile)) {
				return false;
			}
			if (!locationTile.Configuration.Components.Contains<DispenserComponent>()) {
				return false;
			}
			component = locationTile.Configuration.Components.GetOrDefault<DispenserComponent>();
			return true;
		}

		public abstract bool IsLingering();
		public abstract void KeepAlive();
		public abstract void BeingLookedAt(Entity entity);
		public abstract bool IsBeingLookedAt();
	}
}
