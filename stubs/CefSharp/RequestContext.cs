// Stand-in for CefSharp's RequestContext and RequestContextSettings: the request context a
// browser loads through. Registered scheme handler factories are kept by scheme and domain.
using System;
using System.Collections.Generic;

namespace CefSharp {
    public sealed class RequestContextSettings {
        public string CachePath { get; set; }
        public bool PersistSessionCookies { get; set; }
    }

    public sealed class RequestContext : IDisposable {
        private readonly Dictionary<string, ISchemeHandlerFactory> _schemeHandlerFactories = new Dictionary<string, ISchemeHandlerFactory>();
        private readonly RequestContextSettings _settings;
        private bool _disposed;

        public RequestContext(RequestContextSettings settings) {
            if (settings == null) throw new ArgumentNullException("settings");
            _settings = settings;
        }

        /// <summary>
        /// Registers (or replaces) the factory for requests to scheme://domain. Scheme and domain
        /// are case-insensitive, as in URLs.
        /// </summary>
        public bool RegisterSchemeHandlerFactory(string schemeName, string domainName, ISchemeHandlerFactory factory) {
            if (_disposed) throw new ObjectDisposedException("RequestContext");
            if (string.IsNullOrEmpty(schemeName)) throw new ArgumentNullException("schemeName");
            if (factory == null) throw new ArgumentNullException("factory");
            _schemeHandlerFactories[Key(schemeName, domainName)] = factory;
            return true;
        }

        private static string Key(string schemeName, string domainName) {
            return schemeName.ToLowerInvariant() + "://" + (domainName ?? "").ToLowerInvariant();
        }

        public void Dispose() {
            _disposed = true;
            _schemeHandlerFactories.Clear();
        }
    }
}
