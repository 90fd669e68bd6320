/*
 * Supplies the bone definition and character design an entity is animated with.
 */
using Dornenor.Gfx;
using Dornenor.Player;

namespace Dornenor.Logic {
	public interface IEntityAnimationFacade {
		BoneDefinition BoneDefinition();
		CharacterDesign CharacterDesign();
	}
}
