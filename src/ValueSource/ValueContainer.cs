using System;
using System.Collections.Generic;
using Plukit.Base;

namespace Dornenor.ValueSource {
    /// <summary>
    /// Live-tunable values. Code reads a value through its group and key with the value it uses
    /// now as default; the first read registers that default, and a value set since is returned
    /// instead. Reads come from the render thread and tools alike, so access is locked.
    /// </summary>
    public static class ValueContainer {
        private static readonly object Lock = new object();
        private static readonly Dictionary<string, Dictionary<string, object>> Groups = new Dictionary<string, Dictionary<string, object>>();

        public static double Read(string group, string key, double defaultValue) {
            return Read(group, key, defaultValue, double.MinValue, double.MaxValue);
        }

        /// <summary>
        /// The stored value is bounded to min..max before it is returned.
        /// </summary>
        public static double Read(string group, string key, double defaultValue, double min, double max) {
            var value = Fetch(group, key, defaultValue);
            var number = value is double ? (double)value : defaultValue;
            if (double.IsNaN(number)) number = defaultValue;
            return Math.Max(min, Math.Min(max, number));
        }

        /// <summary>
        /// A vector value that is not grouped.
        /// </summary>
        public static Vector3F Read(string key, Vector3F defaultValue) {
            var value = Fetch("", key, defaultValue);
            return value is Vector3F ? (Vector3F)value : defaultValue;
        }

        private static object Fetch(string group, string key, object defaultValue) {
            if (key == null) throw new ArgumentNullException("key");
            lock (Lock) {
                var entries = Entries(group ?? "");
                object value;
                if (!entries.TryGetValue(key, out value)) {
                    entries.Add(key, defaultValue);
                    value = defaultValue;
                }
                return value;
            }
        }

        private static Dictionary<string, object> Entries(string group) {
            Dictionary<string, object> entries;
            if (!Groups.TryGetValue(group, out entries)) {
                entries = new Dictionary<string, object>();
                Groups.Add(group, entries);
            }
            return entries;
        }
    }
}
