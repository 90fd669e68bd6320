using System;
using System.Globalization;
using System.Text;

namespace Dornenor.Core {
    /// <summary>
    /// A game version as major.mid.minor, compared part by part, as written in version strings
    /// such as "1.2.3" (content version.txt, world saves, dev mail configs).
    /// </summary>
    public sealed class GameVersion {
        private int _major;
        private int _mid;
        private int _minor;

        public GameVersion() {
        }

        public GameVersion(int major, int mid, int minor) {
            _major = major;
            _mid = mid;
            _minor = minor;
        }

        /// <summary>Throws FormatException when version is not "major.mid[.minor]".</summary>
        public GameVersion(string version) {
            LoadFrom(version);
        }

        /// <summary>Throws FormatException when version is not "major.mid[.minor]".</summary>
        public void LoadFrom(string version) {
            if (version == null) throw new FormatException("No game version given.");
            var parts = version.Trim().Split('.');
            if (parts.Length < 2 || parts.Length > 3)
                throw new FormatException("Not a game version: " + version);
            _major = int.Parse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture);
            _mid = int.Parse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture);
            _minor = parts.Length > 2 ? int.Parse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture) : 0;
        }

        /// <summary>
        /// The leading "major.mid.minor" of a longer version string, such as "1.2.3" from
        /// "1.2.3.4567 (release)"; empty when the string holds no digits.
        /// </summary>
        public static string GetShortVersionString(string version) {
            if (version == null) return "";
            int start = 0;
            while (start < version.Length && !char.IsDigit(version[start])) ++start;
            var result = new StringBuilder();
            int dots = 0;
            for (int i = start; i < version.Length; ++i) {
                var c = version[i];
                if (c == '.') {
                    if (++dots == 3) break;
                } else if (!char.IsDigit(c)) {
                    break;
                }
                result.Append(c);
            }
            return result.ToString().TrimEnd('.');
        }

        private static int Compare(GameVersion a, GameVersion b) {
            if (a._major != b._major) return a._major.CompareTo(b._major);
            if (a._mid != b._mid) return a._mid.CompareTo(b._mid);
            return a._minor.CompareTo(b._minor);
        }

        public static bool operator <(GameVersion a, GameVersion b) {
            return Compare(a, b) < 0;
        }

        public static bool operator >(GameVersion a, GameVersion b) {
            return Compare(a, b) > 0;
        }

        public override string ToString() {
            return _major + "." + _mid + "." + _minor;
        }
    }
}
