// Replaces the chime catalogue function: lists, describes and serves the audio files in Data/catalogue/.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Newtonsoft.Json;

namespace Services
{
    public class CatalogueService : HttpService
    {
        private readonly string _folder;
        private readonly Descriptions _descriptions;

        public CatalogueService(int port, string dataDirectory) : base(port)
        {
            _folder = Path.Combine(dataDirectory, "catalogue");
            _descriptions = JsonConvert.DeserializeObject<Descriptions>(File.ReadAllText(Path.Combine(_folder, "descriptions.json")));
        }

        protected override void Handle(HttpListenerContext context)
        {
            var path = context.Request.Url.AbsolutePath;

            // The files themselves are fetched by the players, which send no key.
            if (path.StartsWith("/files/" + _descriptions.Container + "/"))
            {
                ServeFile(context, Uri.UnescapeDataString(path.Substring(("/files/" + _descriptions.Container + "/").Length)));
                return;
            }

            if (string.IsNullOrEmpty(context.Request.Headers["x-functions-key"]))
            {
                ReplyError(context, 401, "The x-functions-key header is missing.");
                return;
            }

            switch (path)
            {
                case "/api/chimes":
                    ReplyJson(context, 200, new { container = _descriptions.Container, files = FileNames() });
                    break;
                case "/api/chimenames":
                    ReplyJson(context, 200, new
                    {
                        container = _descriptions.Container,
                        files = FileNames().Select(name => new { filename = name, description = DescriptionOf(name) })
                    });
                    break;
                case "/api/chime":
                    var container = context.Request.QueryString["container"];
                    var name = context.Request.QueryString["name"];
                    if (container != _descriptions.Container || !FileNames().Contains(name))
                    {
                        ReplyError(context, 404, "No chime " + name + " in container " + container + ".");
                        return;
                    }

                    ReplyJson(context, 200, new { filename = BaseUrl + "files/" + container + "/" + Uri.EscapeDataString(name) });
                    break;
                default:
                    ReplyError(context, 404, "No such route.");
                    break;
            }
        }

        private List<string> FileNames()
        {
            return Directory.GetFiles(_folder, "*.wav").Select(Path.GetFileName).OrderBy(name => name).ToList();
        }

        private string DescriptionOf(string name)
        {
            string description;
            return _descriptions.Files.TryGetValue(name, out description) ? description : "";
        }

        private void ServeFile(HttpListenerContext context, string name)
        {
            if (!FileNames().Contains(name))
            {
                ReplyError(context, 404, "No chime " + name + ".");
                return;
            }

            var bytes = File.ReadAllBytes(Path.Combine(_folder, name));
            context.Response.StatusCode = 200;
            context.Response.ContentType = "audio/wav";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Failed calls carry the function's error body, read by the caller as ResponseDTO.ErrorMessage.
        /// </summary>
        private static void ReplyError(HttpListenerContext context, int statusCode, string message)
        {
            ReplyJson(context, statusCode, new { errorMessage = new { message = message } });
        }

        private class Descriptions
        {
            [JsonProperty("container")] public string Container { get; set; }
            [JsonProperty("descriptions")] public Dictionary<string, string> Files { get; set; }
        }
    }
}
