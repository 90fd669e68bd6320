/*
 * Supplies the particle color shown when an object is interacted with.
 */
using Microsoft.Xna.Framework;

namespace Dornenor.TileStates {
	public interface IObjectLogic {
		Color InteractParticleColor();
	}
}
