/*
 * Serves browser requests from game content. ProcessRequest maps the URL path to a content path,
 * reads the whole asset into a pooled MemoryStream and picks a MIME type. GetResponseHeaders then
 * reports that stream's length, and ReadResponse copies it out in chunks until it is empty. Both
 * later calls rely on the stream and MIME type that ProcessRequest stored on the instance. The
 * stream goes back to the allocator once it is fully read, or on Dispose.
 */
using System;
using System.IO;
using CefSharp;
using Plukit.Base;
using Dornenor.Core;

namespace Dornenor.Browser {
    internal class AssetSchemeHandler : IResourceHandler {
        public static string AssetPrefix = "dornenor/ui";

        private MemoryStream _stream;
        private string _mimeType;

        bool IResourceHandler.ProcessRequest(IRequest request, ICallback callback) {
            try {
                var uri = new Uri(request.Url);

                // Only host gameassets is served; for any other host a file URI is cancelled, and
                // true is returned either way.
                if (uri.Host != "gameassets") {
                    if (uri.IsFile) {
                        callback.Cancel();
                    }
                    return true;
                }

                // Percent-escapes are decoded first, so %20 in a URL reaches the content loader as
                // a space.
                string path = Uri.UnescapeDataString(uri.AbsolutePath);
                // "/mods/..." and "/dornenor/..." become pack-relative paths. Any other path goes
                // under AssetPrefix, so "/main.css" turns into "dornenor/ui/main.css".
                if (path.StartsWith("/mods/") || path.StartsWith("/dornenor/")) path = path.Substring(1); else path = AssetPrefix + path;
                // A directory URL serves its index page, so "/menu/" becomes
                // "dornenor/ui/menu/index.html".
                if (path.EndsWith("/")) path += "index.html";

                // A handler reused for another request first returns its previous stream to the
                // pool.
                if(_stream != null) Allocator.MemoryStreamAllocator.Release(ref _stream);
                var contentLoader = GameContext.ContentLoader;
                if (contentLoader == null) {
                    throw new Exception("Failed to request asset for the browser, contentloader not available. (path:" + path + ")");
                }
                if (GameContext.AssetBundleManager == null) {
                    throw new Exception("Failed to request asset for the browser, GameContext.AssetBundleManager not available. (path:" + path + ")");
                }
                _stream = contentLoader.ReadStream(path);
                string key = path;
                // The MIME lookup key is the extension with its dot, e.g.
                // dornenor/ui/menu/index.html gives .html; a path with no dot is passed whole.
                var pos = key.LastIndexOf('.');
                if (pos != -1) {
                    key = key.Substring(pos);
                }
                _mimeType = ResourceHandler.GetMimeType(key);

                callback.Continue();
                return true;
            } catch (Exception e) {
                // Any failure, including a missing content loader or bundle manager, is logged and
                // the request cancelled, and true is still returned.
                Logger.LogException("Failed to load request:" + request.Url, e);
                callback.Cancel();
            }
            return true;
        }

        void IResourceHandler.GetResponseHeaders(IResponse response, out long responseLength, out string redirectUrl) {
            redirectUrl = null;

            response.StatusCode = 200;
            response.StatusText = "OK";
            response.MimeType = _mimeType;

            responseLength = (int)_stream.Length;
        }

        bool IResourceHandler.ReadResponse(Stream dataOut, out int bytesRead, ICallback callback) {
            callback.Dispose();

            // Each call copies at most what fits in dataOut. For example, a 100,000-byte asset
            // with 65,536-byte buffers takes two chunks, and a third call copies 0 bytes, releases
            // the stream and returns false to end the response.
            var size = (int)Math.Min(dataOut.Length, _stream.Remainder());
            _stream.MemoryStreamCopyTo(dataOut, size);
            bytesRead = size;
            
            //Data out represents an empty stream
            if (size == 0) {
                Allocator.MemoryStreamAllocator.Release(ref _stream);
                return false;
            }

            return true;
        }

        bool IResourceHandler.CanGetCookie(Cookie cookie) {
            return true;
        }

        bool IResourceHandler.CanSetCookie(Cookie cookie) {
            return true;
        }

        void IResourceHandler.Cancel() {
        }

        public void Dispose() {
            if(_stream != null) Allocator.MemoryStreamAllocator.Release(ref _stream);
        }
    }
}
