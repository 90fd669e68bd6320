/*
 * Builds clock tile-state entities by pairing ClockTileStateEntityLogic with
 * ClockTileStateEntityPainter under one kind code.
 */
namespace Dornenor.TileStates;

using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Tiles;

internal sealed class ClockTileStateEntityBuilder : IEntityPainterBuilder, IEntityLogicBuilder2 {

	public string Kind => KindCode;
	public static string KindCode => "dornenor.tileStateEntity.Clock";

	EntityLogic IEntityLogicBuilder.Instance(Entity entity, bool server) {
		return new ClockTileStateEntityLogic(entity);
	}

	EntityPainter IEntityPainterBuilder.Instance() {
		return new ClockTileStateEntityPainter();
	}

	public void Load() {
	}

	/// <summary>
	/// The blob carries the keys the logic's Construct reads: tile, location, variant and a
	/// tile-centre position. The entity is constructed before it is added, and the blob is freed
	/// once Construct has returned.
	/// </summary>
	public static Entity Spawn(EntityUniverseFacade facade, Tile tile, Vector3I location) {
		var id = facade.AllocateNewEntityId();
		var entity = new Entity(id, false, KindCode, true);

		var blob = BlobAllocator.Blob(true);
		blob.SetString("tile", tile.Configuration.Code);
		blob.FetchBlob("location").SetVector3I(location);
		blob.SetLong("variant", tile.Variant());
		blob.FetchBlob("position").SetVector3D(location.ToTileCenterVector3D());

		entity.Construct(blob, facade);

		Blob.Deallocate(ref blob);
		facade.AddEntity(entity);
		return entity;
	}

	public bool IsTileStateEntityKind() {
		return true;
	}
}
