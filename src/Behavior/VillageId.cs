/*
 * Identifies a village by a Guid. Equality, both operators and the hash code all defer to that
 * Guid, so two values holding the same Guid act as the same dictionary key.
 */
using System;

namespace Dornenor.Behavior
{
    public struct VillageId : IEquatable<VillageId>
    {
        public Guid Id;

        public VillageId(Guid id)
        {
            Id = id;
        }

        public override int GetHashCode()
        {
            return Id.GetHashCode();
        }

        public bool Equals(VillageId other)
        {
            return Id == other.Id;
        }

        public override bool Equals(object obj)
        {
            // Null and boxed objects of any other type compare unequal.
            return obj is VillageId && Id == ((VillageId)obj).Id;
        }

        public static bool operator==(VillageId a, VillageId b)
        {
            return a.Id == b.Id;
        }

        public static bool operator !=(VillageId a, VillageId b)
        {
            return !(a == b);
        }
    }
}
