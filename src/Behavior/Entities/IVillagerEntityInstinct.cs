using Plukit.Base;
using Dornenor.Logic;

namespace Dornenor.Behavior.Entities {
	/// <summary>
	/// The entity-side behaviour of a villager, found by Loader and kept by kind in the
	/// VillagerLogicDatabase (the kind "" is the no-op instinct).
	/// </summary>
	public interface IVillagerEntityInstinct {
		string Kind();
		void Update(VillagerEntityLogic logic, Entity entity, Timestep timestep, EntityUniverseFacade facade);
		void InteractClick(VillagerEntityLogic logic, Entity entity, Timestep step, EntityUniverseFacade facade);
		void Store(VillagerEntityLogic logic, Blob blob);
		void StorePersistenceData(VillagerEntityLogic logic, Blob blob);
		void Restore(VillagerEntityLogic logic, Blob blob);
		void Bind(VillagerEntityLogic villagerEntityLogic, Blob config);
	}
}
