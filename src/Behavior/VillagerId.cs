/*
 * Identifies a villager by a GUID and caches its text form, so ToString returns the stored string
 * without formatting again. Equality and hashing compare only the GUID, never the cached text, and
 * the empty GUID is the null identifier.
 */
using System;
using System.Globalization;

namespace Dornenor.Behavior {

    public struct VillagerId : IEquatable<VillagerId> {
        public Guid Id;
        public string IdString;
        public override int GetHashCode() => this.Id.GetHashCode();

        public VillagerId(Guid id) {
            this.Id = id;
            this.IdString = this.Id.ToString("D", CultureInfo.InvariantCulture);
        }

        internal VillagerId(Guid id, string idstring) {
            this.Id = id;
            this.IdString = idstring;
        }

        public bool Equals(VillagerId other) => this.Id == other.Id;

        public override bool Equals(object obj) => this.Id == ((VillagerId)obj).Id;

        public static bool operator == (VillagerId a, VillagerId b) => a.Id == b.Id;

        public static bool operator != (VillagerId a, VillagerId b) => !(a == b);

        public override string ToString() => this.IdString;

        /// <summary>
        /// Guid.ParseExact with "D" accepts only the hyphenated 36-character form and throws on
        /// anything else; the input text itself becomes the cached string.
        /// </summary>
        public static VillagerId Parse(string text) => new VillagerId(Guid.ParseExact(text, "D"), text);

        public bool IsNull() => this.Id == Guid.Empty;

        public static VillagerId NullVillagerId = new VillagerId(Guid.Empty);
    }
}
