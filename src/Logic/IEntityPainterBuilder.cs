/*
 * Interface, keyed by Kind, that loads and creates EntityPainter instances without arguments.
 */
using System.Reflection;

namespace Dornenor.Logic {
	[Obfuscation(Exclude = true)]
	public interface IEntityPainterBuilder {
		string Kind { get; }
		EntityPainter Instance();
		void Load();
	}
}
