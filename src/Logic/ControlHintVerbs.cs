/*
 * Holds a main and an alternate verb plus rotate and placing flags, and saves them to and loads
 * them from a Blob under fixed keys. Restore falls back to empty strings and false for missing
 * keys, which is the same state Reset produces.
 */
using Plukit.Base;

namespace Dornenor.Logic {
    public struct ControlHintVerbs {
        public string VerbMain;
        public string VerbAlt;
        public bool Rotate;
        public bool Placing;

        /// <summary>
        /// Null and empty verbs both count as absent.
        /// </summary>
        public bool HasMainVerb { get { return !string.IsNullOrEmpty(VerbMain); } }
        public bool HasAltVerb { get { return !string.IsNullOrEmpty(VerbAlt); } }

        public void Reset() {
            VerbMain = "";
            VerbAlt = "";
            Rotate = false;
            Placing = false;
        }

        public void Store(Blob config) {
            config.SetString("verbMain", VerbMain);
            config.SetString("verbAlt", VerbAlt);
            config.SetBool("rotate", Rotate);
            config.SetBool("placing", Placing);
        }

        public void Restore(Blob config) {
            VerbMain = config.GetString("verbMain", "");
            VerbAlt = config.GetString("verbAlt", "");
            Rotate = config.GetBool("rotate", false);
            Placing = config.GetBool("placing", false);
        }

        /// <summary>
        /// Unboxes obj, so anything other than a ControlHintVerbs, including null, throws instead
        /// of returning false.
        /// </summary>
        public override bool Equals(object obj) {
            return Equals((ControlHintVerbs)obj);
        }

        public bool Equals(ControlHintVerbs obj) {
            return Placing == obj.Placing && Rotate == obj.Rotate && VerbAlt == obj.VerbAlt && VerbMain == obj.VerbMain;
        }

        /// <summary>
        /// Hashing isn't supported, so these values can't serve as keys in hashed collections.
        /// </summary>
        public override int GetHashCode() {
            throw new System.NotSupportedException();
        }
    }
}
