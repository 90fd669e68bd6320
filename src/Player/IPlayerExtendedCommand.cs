/*
 * Player command, keyed by Kind, invoked with the player logic, the entity, a command blob, the
 * timestep and the universe facade.
 */
using System.Reflection;
using Plukit.Base;
using Dornenor.Logic;

namespace Dornenor.Player {
	[Obfuscation(Exclude = true)]
	public interface IPlayerExtendedCommand {
		string Kind();
		void Invoke(PlayerEntityLogic logic, Entity entity, Blob extendedActionBlob, Timestep timestep, EntityUniverseFacade facade);
	}
}
