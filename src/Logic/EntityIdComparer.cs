/*
 * Compares EntityId values with == and hashes by Id masked to its low 32 bits, cast to int.
 */
using System.Collections.Generic;

namespace Dornenor.Logic {
    public class EntityIdComparer : IEqualityComparer<EntityId> {
        public bool Equals(EntityId x, EntityId y) {
            return x == y;
        }

        public int GetHashCode(EntityId obj) {
            return (int)(obj.Id & uint.MaxValue);
        }
    }
}
