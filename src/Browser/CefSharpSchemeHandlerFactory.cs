/*
 * Gives each request on the asset scheme a fresh AssetSchemeHandler, so the per-request stream
 * state is never shared.
 */
using CefSharp;

namespace Dornenor.Browser {
    class CefSharpSchemeHandlerFactory : ISchemeHandlerFactory {
        public const string SchemeName = "asset";

        public IResourceHandler Create(IBrowser browser, IFrame frame, string schemeName, IRequest request) {
            return new AssetSchemeHandler();
        }
    }
}
