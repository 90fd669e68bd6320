/*
 * Interface, keyed by Kind, that loads and creates EntityLogic for an entity, with a flag for the
 * server side.
 */
using System.Reflection;

namespace Dornenor.Logic {
	[Obfuscation(Exclude = true)]
	public interface IEntityLogicBuilder {
		string Kind { get; }
		EntityLogic Instance(Entity entity, bool server);
		void Load();
	}
}
