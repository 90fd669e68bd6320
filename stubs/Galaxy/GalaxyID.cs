// Stand-in for the GOG Galaxy SDK's GalaxyID (Galaxy.Api namespace): the 64-bit id of a Galaxy
// user or lobby. The top byte holds the id type and the low 56 bits the real id, as in the SDK.
namespace Galaxy.Api {
	public class GalaxyID {
		public enum IDType {
			ID_TYPE_UNASSIGNED = 0,
			ID_TYPE_LOBBY = 1,
			ID_TYPE_USER = 2
		}

		public const ulong UNASSIGNED_VALUE = 0;

		private const int TypeShift = 56;
		private const ulong RealIdMask = 0x00FFFFFFFFFFFFFFul;

		private readonly ulong _value;

		public GalaxyID(ulong value) {
			_value = value;
		}

		/// <summary>
		/// Builds the full id from its type and real id; bits of realId above the low 56 are
		/// dropped.
		/// </summary>
		public static GalaxyID FromRealID(IDType type, ulong realId) {
			return new GalaxyID(((ulong)type << TypeShift) | (realId & RealIdMask));
		}

		/// <summary>
		/// The id without its type byte.
		/// </summary>
		public ulong GetRealID() {
			return _value & RealIdMask;
		}

		public override bool Equals(object obj) {
			var other = obj as GalaxyID;
			return other != null && other._value == _value;
		}

		public override int GetHashCode() {
			return _value.GetHashCode();
		}

		public override string ToString() {
			return _value.ToString();
		}
	}
}
