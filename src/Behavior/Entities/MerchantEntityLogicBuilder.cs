/*
 * Registers the "merchant" entity kind, creating a MerchantEntityLogic for server or client and a
 * MerchantEntityPainter to draw it; Load has nothing to prepare.
 */
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.Rendering;

namespace Dornenor.Behavior.Entities {
	public class MerchantEntityLogicBuilder : IEntityPainterBuilder, IEntityLogicBuilder2 {
		public string Kind { get; private set; }

		public MerchantEntityLogicBuilder() {
			Kind = "merchant";
		}

		public EntityLogic Instance(Entity entity, bool server) {
			return new MerchantEntityLogic(entity, server);
		}

		public EntityPainter Instance() {
			return new MerchantEntityPainter();
		}

		public void Load() {

		}

		public bool IsTileStateEntityKind() {
			return false;
		}
	}
}
