/*
 * Compares ControlAxis values with == and uses their integer value as the hash.
 */
using System.Collections.Generic;

namespace Dornenor.Logic {
    public struct ControlAxisComparer : IEqualityComparer<ControlAxis> {
        public bool Equals(ControlAxis x, ControlAxis y) {
            return x == y;
        }

        public int GetHashCode(ControlAxis obj) {
            return (int)obj;
        }
    }
}
