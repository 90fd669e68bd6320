using System;
using System.Collections.Generic;

namespace Dornenor.Core {
    /*
        This is to parse resource paths that have options encoded in them,
        graphics/sprites/rain.png?padding=1&tints=default*0.1,materialBright*0.1
    */
    public sealed class ResourcePath {
        public readonly string Filename;
        public readonly Dictionary<string, string> Parts = new Dictionary<string, string>();

        /// <summary>
        /// Each segment after a '?' is a "key=value" option, and a bare key maps to "true".
        /// Example: "a.png?padding=1?flip" gives padding "1" and flip "true".
        /// </summary>
        public ResourcePath(string path) {
            var s = path.IndexOf("?", StringComparison.Ordinal);
            if (s == -1) s = path.Length;
            Filename = path.Substring(0, s);
            var i = s;

            while (i < path.Length) {
                var e = path.IndexOf("?", i + 1, StringComparison.Ordinal);
                if (e == -1) e = path.Length;

                var stt = i + 1;
                var end = e;
                i = e;

                // The '=' search is limited to this segment, so an '=' in a later segment is not
                // matched. Repeated keys throw from Dictionary.Add.
                var q = path.IndexOf("=", stt, end - stt, StringComparison.Ordinal);
                if (q == -1) Parts.Add(path.Substring(stt, end - stt), "true");
                else Parts.Add(path.Substring(stt, q - stt), path.Substring(q + 1, end - (q + 1)));
            }
        }
    }
}
