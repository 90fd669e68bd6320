using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Tiles;

namespace Dornenor.TileStates.Sprinkler
{
	/// <summary>
	/// Creates the logic and painter for sprinkler entities and spawns one for a placed tile. The
	/// sprinkler itself is drawn as a normal tile, so the painter only draws effects.
	/// </summary>
	internal sealed class SprinklerTileStateEntityBuilder : IEntityPainterBuilder, IEntityLogicBuilder2
	{
		EntityLogic IEntityLogicBuilder.Instance(Entity entity, bool server)
		{
			return new SprinklerTileStateEntityLogic(entity);
		}

		EntityPainter IEntityPainterBuilder.Instance()
		{
			return new BasicTileStateEntityPainter();
		}

		public void Load()
		{
		}

		public bool IsTileStateEntityKind()
		{
			return true;
		}

		public string Kind
		{
			get { return KindCode; }
		}

		public static string KindCode
		{
			get { return "dornenor.tileState.Sprinkler"; }
		}

		/// <summary>
		/// The argument keys match those read by SprinklerTileStateEntityLogic.Construct.
		/// </summary>
		public static Entity Spawn(EntityUniverseFacade facade, Tile tile, Vector3I location)
		{
			var id = facade.AllocateNewEntityId();
			var entity = new Entity(id, false, KindCode, true);
			var arguments = BlobAllocator.Blob(true);
			arguments.SetString("tile", tile.Configuration.Code);
			arguments.FetchBlob("location").SetVector3I(location);
			arguments.SetLong("variant", tile.Variant());
			arguments.FetchBlob("position").SetVector3D(location.ToTileCenterVector3D());
			arguments.FetchBlob("velocity").SetVector3D(Vector3D.Zero);
			entity.Construct(arguments, facade);
			Blob.Deallocate(ref arguments);
			facade.AddEntity(entity);
			return entity;
		}
	}
}
