/*
 * Registers the "villager" entity kind by creating a VillagerEntityLogic for each entity, on
 * server or client, and a VillagerEntityPainter for drawing; Load does nothing and the kind is not
 * a tile-state kind.
 */
using Dornenor.Logic;

namespace Dornenor.Behavior.Entities {
	public class VillagerEntityLogicBuilder : IEntityPainterBuilder, IEntityLogicBuilder2, IEntityLogicBuilder {
		public string Kind { get; private set; }

		public VillagerEntityLogicBuilder() {
			Kind = "villager";
		}
		
		public EntityLogic Instance(Entity entity, bool server) {
			return new VillagerEntityLogic(entity, server);
		}
		
		public EntityPainter Instance() {
			return new VillagerEntityPainter();
		}
		
		public void Load() {
		}

		public bool IsTileStateEntityKind() {
			return false;
		}
	}
}
