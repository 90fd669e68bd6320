using System.Collections.Generic;
using Plukit.Base;

namespace Dornenor.Behavior
{
    /// <summary>
    /// A villager behaviour, found by Loader and kept by code in the ScriptDatabase. Start runs it
    /// for one villager and yields the timesteps to wait for between its steps.
    /// </summary>
    public interface IScript
    {
        string Code();
        IEnumerable<Timestep> Start(Villager villager);
    }
}
