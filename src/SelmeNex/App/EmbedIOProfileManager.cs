using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Threading.Tasks;
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Services.Application;

namespace SelmeNex.App
{
    /// <summary>
    /// Serves the files of the app's zip on the host and port of the index page, until disposed.
    /// </summary>
    public class EmbedIOProfileManager : IProfileManager
    {
        private static readonly Dictionary<string, string> _types = new(StringComparer.OrdinalIgnoreCase)
        {
            [".html"] = "text/html; charset=utf-8", [".js"] = "text/javascript", [".css"] = "text/css",
            [".json"] = "application/json", [".png"] = "image/png", [".svg"] = "image/svg+xml"
        };

        private readonly Dictionary<string, byte[]> _files = new(StringComparer.OrdinalIgnoreCase);
        private readonly HttpListener _listener = new HttpListener();

        public EmbedIOProfileManager(string indexHtmlZip, IReplayAppConsts consts)
        {
            using (var zip = ZipFile.OpenRead(indexHtmlZip))
            {
                foreach (var entry in zip.Entries)
                {
                    if (entry.FullName.EndsWith("/")) continue;
                    using var content = new MemoryStream();
                    using (var stream = entry.Open()) stream.CopyTo(content);
                    _files["/" + entry.FullName] = content.ToArray();
                }
            }

            var index = new Uri(consts.IndexHtml);
            _listener.Prefixes.Add($"{index.Scheme}://{index.Host}:{index.Port}/");
            _listener.Start();
            Logger.LogInfo($"Serving {_files.Count} files of {indexHtmlZip} on {index.Host}:{index.Port}");
            Task.Run(Serve);
        }

        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }

                var path = context.Request.Url.AbsolutePath;
                if (path == "/") path = "/index.html";
                if (_files.TryGetValue(path, out var body))
                {
                    context.Response.ContentType = _types.TryGetValue(Path.GetExtension(path), out var type) ? type : "application/octet-stream";
                    context.Response.ContentLength64 = body.Length;
                    await context.Response.OutputStream.WriteAsync(body);
                }
                else
                {
                    context.Response.StatusCode = 404;
                }
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            if (!_listener.IsListening) return;
            _listener.Stop();
            _listener.Close();
            Logger.LogInfo("Local server stopped");
        }
    }
}
