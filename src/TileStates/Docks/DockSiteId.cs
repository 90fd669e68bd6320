/*
 * Identifies one dock slot as the pair of an owning entity and a dock number. It gives value
 * equality, a hash, ordering by entity and then by dock number, and an "entity:dock" text form.
 */
using System;
using System.Globalization;
using Dornenor.Logic;

namespace Dornenor.TileStates.Docks
{
	public struct DockSiteId : IEquatable<DockSiteId>, IComparable<DockSiteId>
	{
		public static DockSiteId Null = new DockSiteId(EntityId.NullEntityId, -1);

		public EntityId EntityId;
		public int DockId;
		
		public DockSiteId(EntityId entityId, int dockId) {
			EntityId = entityId;
			DockId = dockId;
		}

		/// <summary>
		/// Only the entity part decides nullness, so an id with a null entity counts as null
		/// whatever its dock number.
		/// </summary>
		public bool IsNull() {
			return EntityId.IsNull();
		}

		public bool Equals(DockSiteId other)
		{
			return EntityId == other.EntityId && DockId == other.DockId;
		}

		public static bool operator == (DockSiteId left, DockSiteId right) {
			return left.EntityId == right.EntityId && 
				left.DockId == right.DockId;
		}
		
		public static bool operator != (DockSiteId left, DockSiteId right) {
			return left.EntityId != right.EntityId || 
				left.DockId != right.DockId;
		}

		public override bool Equals(object obj)
		{
			if (!(obj is DockSiteId)) return false;
			var other = (DockSiteId)obj;
			return EntityId == other.EntityId && DockId == other.DockId;
		}

		public override int GetHashCode() {
			// The dock number is scaled by 13 before the XOR, so docks 1 and 2 on one entity mix
			// in 13 and 26.
			return EntityId.GetHashCode() ^ DockId*13;
		}

		public int CompareTo(DockSiteId other) {
			var line = EntityId.CompareTo(other.EntityId);
			if (line != 0) return line;

			return DockId.CompareTo(other.DockId);
		}

		public override string ToString () {
			return EntityId.ToString() + ":" + DockId.ToString(CultureInfo.InvariantCulture);
		}
	}
}
