// Stand-in for CefSharp's RequestContext and RequestContextSettings: the request context a
// browser loads through. No request is made, so a registered scheme handler factory is accepted
// and not kept.
using System;

namespace CefSharp {
    public sealed class RequestContextSettings {
        public string CachePath { get; set; }
        public bool PersistSessionCookies { get; set; }
    }

    public sealed class RequestContext : IDisposable {
        private readonly RequestContextSettings _settings;
        private bool _disposed;

        public RequestContext(RequestContextSettings settings) {
            if (settings == null) throw new ArgumentNullException("settings");
            _settings = settings;
        }

        public bool RegisterSchemeHandlerFactory(string schemeName, string domainName, ISchemeHandlerFactory factory) {
            if (_disposed) throw new ObjectDisposedException("RequestContext");
            return true;
        }

        public void Dispose() {
            _disposed = true;
        }
    }
}
