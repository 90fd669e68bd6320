// Stand-in for CefSharp.Internals.JavascriptObjectRepository: the objects a browser exposes to
// page scripts under a name. No script runs in the stand-in, so the objects are only kept.
using System;
using System.Collections.Generic;

namespace CefSharp.Internals {
    public sealed class JavascriptObjectRepository {
        private sealed class BoundObject {
            public object Value;
            public bool IsAsync;
            public bool CamelCaseJavascriptNames;
        }

        private readonly object _sync = new object();
        private readonly Dictionary<string, BoundObject> _objects = new Dictionary<string, BoundObject>();

        /// <summary>Binds an object under a name; a name can be bound once.</summary>
        public void Register(string name, object value, bool isAsync, bool camelCaseJavascriptNames) {
            if (string.IsNullOrEmpty(name)) throw new ArgumentNullException("name");
            if (value == null) throw new ArgumentNullException("value");
            lock (_sync) {
                if (_objects.ContainsKey(name)) {
                    throw new ArgumentException("An object is already bound under the name '" + name + "'.", "name");
                }
                _objects.Add(name, new BoundObject {Value = value, IsAsync = isAsync, CamelCaseJavascriptNames = camelCaseJavascriptNames});
            }
        }

        internal void Clear() {
            lock (_sync) _objects.Clear();
        }
    }
}
