using System.Collections.Generic;
using System.IO;

namespace WelriFen.Extension.Web
{
    /// <summary>
    /// The Content-Type of a page resource, by its file extension: the file types that
    /// Resources/webview and Resources/webview-static ship.
    /// </summary>
    internal static class WebviewMimeType
    {
        private static readonly Dictionary<string, string> MimeTypes = new Dictionary<string, string>
        {
            { ".html", "text/html; charset=utf-8" },
            { ".css", "text/css; charset=utf-8" },
        };

        public static string GetMimeType(string path)
        {
            var extension = Path.GetExtension(path ?? "").ToLowerInvariant();
            return MimeTypes.TryGetValue(extension, out var mimeType) ? mimeType : "application/octet-stream";
        }
    }
}
