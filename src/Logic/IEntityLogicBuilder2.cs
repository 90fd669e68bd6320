/*
 * Extends the entity logic builder so that it reports whether its kind is a tile state entity
 * kind.
 */
using System.Reflection;

namespace Dornenor.Logic {
	[Obfuscation(Exclude = true)]
	public interface IEntityLogicBuilder2 : IEntityLogicBuilder {
		bool IsTileStateEntityKind();
	}
}
