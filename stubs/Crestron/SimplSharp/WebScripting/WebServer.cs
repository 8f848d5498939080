// Stand-in for the processor's web server: one HttpListener per process on 127.0.0.1 at
// CRESTRON_CWS_PORT (default 8088). /cws/<name>/... goes to the HttpCwsServer registered for
// /cws/<name>; every other path is a static file from <CRESTRON_ROOT>/html/.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace Crestron.SimplSharp.WebScripting
{
    internal static class WebServer
    {
        private static readonly Dictionary<string, HttpCwsServer> Servers = new Dictionary<string, HttpCwsServer>(StringComparer.OrdinalIgnoreCase);

        private static readonly Dictionary<string, string> ContentTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { ".html", "text/html; charset=utf-8" },
            { ".htm", "text/html; charset=utf-8" },
            { ".js", "text/javascript; charset=utf-8" },
            { ".css", "text/css; charset=utf-8" },
            { ".json", "application/json" },
            { ".xml", "application/xml" },
            { ".txt", "text/plain; charset=utf-8" },
            { ".svg", "image/svg+xml" },
            { ".png", "image/png" },
            { ".jpg", "image/jpeg" },
            { ".ico", "image/x-icon" },
            { ".woff2", "font/woff2" }
        };

        private static HttpListener _listener;

        public static int Port
        {
            get
            {
                var port = Environment.GetEnvironmentVariable("CRESTRON_CWS_PORT");
                return string.IsNullOrEmpty(port) ? 8088 : int.Parse(port);
            }
        }

        public static bool Register(HttpCwsServer server)
        {
            lock (Servers)
            {
                if (_listener == null)
                {
                    _listener = new HttpListener();
                    _listener.Prefixes.Add("http://127.0.0.1:" + Port + "/");
                    _listener.Start();
                    Task.Run(Listen);
                }

                Servers[server.BasePath] = server;
                return true;
            }
        }

        public static bool Unregister(HttpCwsServer server)
        {
            lock (Servers)
            {
                HttpCwsServer registered;
                return Servers.TryGetValue(server.BasePath, out registered) && registered == server && Servers.Remove(server.BasePath);
            }
        }

        private static async Task Listen()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }

                _ = Task.Run(() => Serve(context));
            }
        }

        private static void Serve(HttpListenerContext context)
        {
            try
            {
                var path = Uri.UnescapeDataString(context.Request.Url.AbsolutePath);
                if (path.StartsWith("/cws/", StringComparison.OrdinalIgnoreCase))
                {
                    ServeCws(context, path);
                }
                else
                {
                    ServeFile(context, path);
                }
            }
            catch (Exception e)
            {
                // The answer may already be under way, so only the log tells of the failure.
                Console.WriteLine("Web server: " + e.Message);
            }
            finally
            {
                context.Response.Close();
            }
        }

        private static void ServeCws(HttpListenerContext context, string path)
        {
            var end = path.IndexOf('/', "/cws/".Length);
            var basePath = end < 0 ? path : path.Substring(0, end);
            HttpCwsServer server;
            lock (Servers)
            {
                Servers.TryGetValue(basePath, out server);
            }

            if (server == null)
            {
                Reply(context, 404, "text/plain; charset=utf-8", "No web scripting server at " + basePath);
                return;
            }

            server.OnReceivedRequest(new HttpCwsContext(
                new HttpCwsRequest(context.Request, path.Substring(basePath.Length)),
                new HttpCwsResponse(context.Response)));
        }

        private static void ServeFile(HttpListenerContext context, string path)
        {
            var html = Path.Combine(Crestron.SimplSharp.CrestronIO.Directory.GetApplicationRootDirectory(), "html");
            var file = Path.Combine(html, path.TrimStart('/'));
            if (Directory.Exists(file))
            {
                file = Path.Combine(file, "index.html");
            }

            if (!File.Exists(file))
            {
                Reply(context, 404, "text/plain; charset=utf-8", "Not found: " + path);
                return;
            }

            string contentType;
            if (!ContentTypes.TryGetValue(Path.GetExtension(file), out contentType))
            {
                contentType = "application/octet-stream";
            }

            var bytes = File.ReadAllBytes(file);
            context.Response.StatusCode = 200;
            context.Response.ContentType = contentType;
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        private static void Reply(HttpListenerContext context, int statusCode, string contentType, string body)
        {
            context.Response.StatusCode = statusCode;
            new HttpCwsResponse(context.Response) { ContentType = contentType }.Write(body, false);
        }
    }
}
