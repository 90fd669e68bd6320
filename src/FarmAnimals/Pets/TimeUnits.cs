using Plukit.Base;

namespace Dornenor.FarmAnimals.Pets
{
    /// <summary>
    /// Time units for the pet behaviours' timers: a Timestep counts microseconds.
    /// </summary>
    internal static class TimeUnits
    {
        public const long MillisecondsInTimestep = Timestep.UnitsPerMillisecond;
    }
}
