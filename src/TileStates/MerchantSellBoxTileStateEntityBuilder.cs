/*
 * Builds sell box entities. The logic and painter factories return the sell box classes, and Spawn
 * creates an entity under this builder's kind code. Spawn constructs the entity from a temporary
 * blob holding the tile code, variant, location and zero velocity, then adds it to the universe.
 */
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Logic;
using Dornenor.Sky;
using Dornenor.TileStates.Docks;
using Dornenor.Tiles;

namespace Dornenor.TileStates
{
	internal sealed class MerchantSellBoxTileStateEntityBuilder : DockTileStateEntityBuilder, IEntityPainterBuilder, IEntityLogicBuilder2, IEntityLogicBuilder
	{
		public new void Load()
		{
			base.Load();
		}

		EntityLogic IEntityLogicBuilder.Instance(Entity entity, bool server)
		{
			return new MerchantSellBoxTileStateEntityLogic(entity);
		}

		EntityPainter IEntityPainterBuilder.Instance()
		{
			return new MerchantSellBoxTileStateEntityPainter(this);
		}

		/// <summary>
		/// Hides the base Kind so this builder reports its own code.
		/// </summary>
		public new string Kind
		{
			get
			{
				return KindCode;
			}
		}

		public new static string KindCode
		{
			get
			{
				return "dornenor.tileStateEntity.MerchantSellBox";
			}
		}

		public static Entity Spawn(EntityUniverseFacade facade, Tile tile, Vector3I location)
		{
			var id = facade.AllocateNewEntityId();
			var entity = new Entity(id, false, MerchantSellBoxTileStateEntityBuilder.KindCode, true);
			var constructData = BlobAllocator.Blob(true);
			constructData.SetString("tile", tile.Configuration.Code);
			constructData.SetLong("variant", tile.Variant());
			constructData.FetchBlob("location").SetVector3I(location);
			constructData.FetchBlob("velocity").SetVector3D(Vector3D.Zero);
			entity.Construct(constructData, facade);
			// The blob is freed only after Construct has read it.
			Blob.Deallocate(ref constructData);
			facade.AddEntity(entity);
			return entity;
		}
	}
}
