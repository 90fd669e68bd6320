// Stand-in for CefSharp's resource-loading types: IResourceHandler, ISchemeHandlerFactory,
// IResourceHandlerFactory / DefaultResourceHandlerFactory, IRequest, IResponse, ICallback, Cookie
// and ResourceHandler.GetMimeType. The stand-in fetches no pages, so it never asks a handler for
// data; the types exist for the game's own handlers (src/Browser/AssetSchemeHandler.cs).
using System;
using System.Collections.Generic;
using System.IO;

namespace CefSharp {
    public interface IRequest {
        string Url { get; }
    }

    public interface IResponse {
        int StatusCode { get; set; }
        string StatusText { get; set; }
        string MimeType { get; set; }
    }

    /// <summary>Lets a resource handler continue or cancel the request it is serving.</summary>
    public interface ICallback : IDisposable {
        void Continue();
        void Cancel();
    }

    public sealed class Cookie {
    }

    /// <summary>Serves one request: headers first, then the body in chunks.</summary>
    public interface IResourceHandler : IDisposable {
        bool ProcessRequest(IRequest request, ICallback callback);
        void GetResponseHeaders(IResponse response, out long responseLength, out string redirectUrl);
        bool ReadResponse(Stream dataOut, out int bytesRead, ICallback callback);
        bool CanGetCookie(Cookie cookie);
        bool CanSetCookie(Cookie cookie);
        void Cancel();
    }

    /// <summary>Creates the handler for a request to a registered scheme://domain.</summary>
    public interface ISchemeHandlerFactory {
    }

    public interface IResourceHandlerFactory {
    }

    /// <summary>The factory a browser starts with: it adds no handlers of its own.</summary>
    public class DefaultResourceHandlerFactory : IResourceHandlerFactory {
    }

    public static class ResourceHandler {
        private const string DefaultMimeType = "application/octet-stream";

        private static readonly Dictionary<string, string> MimeTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
            {"htm", "text/html"},
            {"html", "text/html"},
            {"css", "text/css"},
            {"js", "application/javascript"},
            {"json", "application/json"},
            {"xml", "text/xml"},
            {"txt", "text/plain"},
            {"png", "image/png"},
            {"jpg", "image/jpeg"},
            {"jpeg", "image/jpeg"},
            {"gif", "image/gif"},
            {"bmp", "image/bmp"},
            {"ico", "image/x-icon"},
            {"svg", "image/svg+xml"},
            {"webp", "image/webp"},
            {"ttf", "font/ttf"},
            {"otf", "font/otf"},
            {"woff", "font/woff"},
            {"woff2", "font/woff2"},
            {"mp3", "audio/mpeg"},
            {"ogg", "audio/ogg"},
            {"wav", "audio/wav"},
            {"mp4", "video/mp4"},
            {"webm", "video/webm"},
        };

        /// <summary>
        /// The mime type for a file extension, given with or without its dot (".html" or "html").
        /// Unknown extensions, and strings that are no extension at all, get
        /// application/octet-stream.
        /// </summary>
        public static string GetMimeType(string extension) {
            if (string.IsNullOrEmpty(extension)) return DefaultMimeType;
            if (extension[0] == '.') extension = extension.Substring(1);
            string mimeType;
            return MimeTypes.TryGetValue(extension, out mimeType) ? mimeType : DefaultMimeType;
        }
    }
}
