/*
 * Builds lucky-box tile-state entities by pairing LuckyBoxTileStateEntityLogic with
 * LuckyBoxTileStateEntityPainter, and spawns them for a given tile.
 */
namespace Dornenor.TileStates;

using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Tiles;

internal sealed class LuckyBoxTileStateEntityBuilder : IEntityPainterBuilder, IEntityLogicBuilder2 {
	EntityLogic IEntityLogicBuilder.Instance(Entity entity, bool server) {
		return new LuckyBoxTileStateEntityLogic(entity);
	}

	public void Load() {
	}

	public string Kind => KindCode;
	public static string KindCode => "dornenor.tileStateEntity.LuckyBox";

	EntityPainter IEntityPainterBuilder.Instance() {
		return new LuckyBoxTileStateEntityPainter();
	}

	/// <summary>
	/// Unlike the clock builder, the position comes from the configuration's TileCenter for this
	/// variant, and a zero velocity is included. The entity is constructed before it is added, and
	/// the blob is freed after Construct.
	/// </summary>
	public static Entity Spawn(EntityUniverseFacade facade, Tile tile, Vector3I location) {
		var id = facade.AllocateNewEntityId();
		var entity = new Entity(id, false, KindCode, true);

		var blob = BlobAllocator.Blob(true);
		blob.SetString("tile", tile.Configuration.Code);
		blob.SetLong("variant", tile.Variant());
		blob.FetchBlob("location").SetVector3I(location);
		blob.FetchBlob("position").SetVector3D(tile.Configuration.TileCenter(location, tile.Variant()));
		blob.FetchBlob("velocity").SetVector3D(Vector3D.Zero);

		entity.Construct(blob, facade);

		Blob.Deallocate(ref blob);
		facade.AddEntity(entity);
		return entity;
	}

	public bool IsTileStateEntityKind() {
		return true;
	}
}
