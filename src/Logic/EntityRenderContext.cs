/*
 * Lazily builds an entity's painter from its Kind through the entity factory and caches it on the
 * entity.
 */
namespace Dornenor.Logic {
	public sealed class EntityRenderContext {
		public static EntityPainter FetchPainter(Entity entity) {
			if (entity.EntityPainter != null) {
				return entity.EntityPainter;
			}
			var painter = GameContext.EntityFactory.BuildPainter(entity.Kind);
			entity.EntityPainter = painter;
			return painter;
		}
	}
}
