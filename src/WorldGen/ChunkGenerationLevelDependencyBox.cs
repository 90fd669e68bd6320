/*
 * Holds a min and max offset box for chunk generation dependencies; two boxes combine by adding
 * their corners.
 */
using System;
using Plukit.Base;

namespace Dornenor.WorldGen {
    public struct ChunkGenerationLevelDependencyBox : IEquatable<ChunkGenerationLevelDependencyBox> {
        public ChunkGenerationLevelDependencyBox(Vector3I min, Vector3I max) {
            Min = min;
            Max = max;
        }

        public Vector3I Max;
        public Vector3I Min;

        /// <summary>
        /// Adds corners componentwise, for example Min (-1,0,-1) plus (-2,0,-2) gives (-3,0,-3).
        /// </summary>
        public ChunkGenerationLevelDependencyBox Combine(ChunkGenerationLevelDependencyBox box) {
            return new ChunkGenerationLevelDependencyBox(Min + box.Min, Max + box.Max);
        }

        public bool Equals(ChunkGenerationLevelDependencyBox other) {
            return Min.Equals(other.Min) && Max.Equals(other.Max);
        }
    }
}
