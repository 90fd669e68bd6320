using Plukit.Base;
using Dornenor.Logic;

namespace Dornenor.Behavior.Entities {
	/// <summary>
	/// The entity-side behaviour of a merchant: its updates, clicks, dock notifications and
	/// stored state.
	/// </summary>
	public interface IMerchantEntityInstinct {
		string Kind();
		void Update(MerchantEntityLogic logic, Entity entity, Timestep timestep, EntityUniverseFacade facade);
		void InteractClick(MerchantEntityLogic logic, Entity entity, Timestep step, EntityUniverseFacade facade);
		void Store(MerchantEntityLogic logic, Blob blob);
		void StorePersistenceData(MerchantEntityLogic logic, Blob blob);
		void Restore(MerchantEntityLogic logic, Blob blob);
		void Bind(MerchantEntityLogic villagerEntityLogic, Blob config);
		void Notify(MerchantEntityLogic logic, Entity player, MerchantNotificationType thread);
		void IgnoreInteractions();
		void ResumeInteractions();
	}
}
