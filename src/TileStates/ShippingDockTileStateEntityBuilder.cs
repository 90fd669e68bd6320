/*
 * Builds shipping dock tile-state entities. Load reads the shipping config and resolves the
 * parameter animation that each painter from this builder copies. Spawn builds a new unclaimed
 * entity from a construction blob and adds it to the universe.
 */
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Draw;
using Dornenor.Gfx;
using Dornenor.Logic;
using Dornenor.Tiles;
using Dornenor.TileStates.Docks;

namespace Dornenor.TileStates {
	internal sealed class ShippingDockTileStateEntityBuilder : DockTileStateEntityBuilder, IEntityPainterBuilder, IEntityLogicBuilder {
		/// <summary>
		/// Set by Load; the painter constructor copies it.
		/// </summary>
		public AnimationDatabase.ParamAnimation ParamAnimator;

		EntityLogic IEntityLogicBuilder.Instance(Entity entity, bool server) {
			return new ShippingDockTileStateEntityLogic(entity);
		}

		public new void Load() {
			base.Load();
			var blob = BlobResourceLoader.FetchBlob(GameContext.Resources, "dornenor/tileState/shipping.config");
			ParamAnimator = GameContext.AnimationDatabase.GetParamAnimation(blob.GetString("paramAnimator"));
			Blob.Deallocate(ref blob);
		}

		EntityPainter IEntityPainterBuilder.Instance() {
			return new ShippingDockTileStateEntityPainter(this);
		}

		public new string Kind {
            get {
				return KindCode;
            }
		}

        public static new string KindCode {
            get {
                return "dornenor.tileStateEntity.ShippingDock";
            }
        }

        public static Entity Spawn(EntityUniverseFacade facade, Tile tile, Vector3I location) {
            var entityId = facade.AllocateNewEntityId();

            var entity = new Entity(entityId, false, KindCode, true);
            var blob = BlobAllocator.Blob(true);
			// Spawned entities start as version 2, owned by the unclaimed owner string and with an
			// empty owner name. The logic's Construct reads both owner fields back from this blob.
			blob.SetLong("version", 2);
			blob.SetString("owner", "unclaimed");
			blob.SetString("ownerName", "");
			blob.SetString("tile", tile.Configuration.Code);
            blob.SetLong("variant", tile.Variant());
            blob.FetchBlob("location").SetVector3I(location);
			blob.FetchBlob("velocity").SetVector3D(Vector3D.Zero);
            entity.Construct(blob, facade);
            // The blob is released right after Construct, and the entity is added to the universe
            // only once it is fully constructed.
            Blob.Deallocate(ref blob);

            facade.AddEntity(entity);

            return entity;
        }
    }
}
