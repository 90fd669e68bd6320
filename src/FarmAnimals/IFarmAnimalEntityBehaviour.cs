using Plukit.Base;
using Dornenor.Logic;

namespace Dornenor.FarmAnimals
{
    /// <summary>
    /// The current activity of a farm animal. The animal's logic updates it each step, hands it
    /// clicks, and stores and restores its state in the "behaviour" blob when it switches.
    /// </summary>
    public interface IFarmAnimalEntityBehaviour
    {
        string Kind();
        void Update(FarmAnimalEntityLogic logic, Entity entity, Timestep timestep, EntityUniverseFacade facade);
        bool InteractClick(FarmAnimalEntityLogic logic, Entity entity, Entity interactor, Timestep step, EntityUniverseFacade facade);
        void Store(FarmAnimalEntityLogic logic, Blob blob);
        void StorePersistenceData(FarmAnimalEntityLogic logic, Blob blob);
        void Restore(FarmAnimalEntityLogic logic, Blob blob);
        bool IsSwitchable();
        void Associate(FarmAnimalEntityLogic logic, Entity entity, Entity interactor);
        void Stop(FarmAnimalEntityLogic farmAnimalEntityLogic);
    }
}
