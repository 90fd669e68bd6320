/*
 * Conditions a gatherable pick is checked against: location flags, biome, season, and optional
 * weather, festival and date. Optional<T> pairs a value with a BoostWeight flag and converts
 * implicitly to the bare value.
 */
using Dornenor.Logic;
using Dornenor.WorldGen;
using System;

namespace Dornenor.Gatherables
{
    public struct PickConstraints
    {
        public bool InVillage;

        public bool InBuilding;

        public WorldGenConfiguration.BiomeType Biome;

        public string CustomBiome;

        public Season Season;

        public Optional<string> Weather;

        public Optional<string> Festival;

        public Optional<DateTime> Date;

        public struct Optional<T>
        {
            public T Value;
            /// <summary>
            /// Travels beside the value; the implicit conversion below drops it.
            /// </summary>
            public bool BoostWeight;

            public static implicit operator T(Optional<T> optional)
            {
                return optional.Value;
            }
        }
    }
}
