// Replaces the custom audio service: numbered slots of uploaded recordings and speech entries per caller, kept in memory.
// Like the real service when the licence server validates no licence, it refuses every request that carries a licence
// identity, unless a test has accepted that identity with AcceptLicence.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;

namespace Services
{
    public class CustomAudioService : HttpService
    {
        private readonly string _voicesJson;
        private readonly List<Voice> _voices;
        private readonly Limits _limits;
        private readonly Dictionary<string, List<Entry>> _libraries = new Dictionary<string, List<Entry>>();
        private readonly Dictionary<string, Upload> _uploads = new Dictionary<string, Upload>();
        private readonly Dictionary<string, byte[]> _audio = new Dictionary<string, byte[]>();
        private readonly HashSet<string> _acceptedLicences = new HashSet<string>();

        public CustomAudioService(int port, string dataDirectory) : base(port)
        {
            var folder = Path.Combine(dataDirectory, "customaudio");
            _voicesJson = File.ReadAllText(Path.Combine(folder, "voices.json"));
            _voices = JsonConvert.DeserializeObject<List<Voice>>(_voicesJson);
            _limits = JsonConvert.DeserializeObject<Limits>(File.ReadAllText(Path.Combine(folder, "limits.json")));
        }

        protected override void Handle(HttpListenerContext context)
        {
            var path = context.Request.Url.AbsolutePath;
            lock (_libraries)
            {
                if (path == "/api/voices")
                {
                    Reply(context, 200, _voicesJson);
                }
                else if (path.StartsWith("/uploads/"))
                {
                    Receive(context, path.Substring("/uploads/".Length));
                }
                else if (path.StartsWith("/audio/"))
                {
                    ServeAudio(context, path.Substring("/audio/".Length));
                }
                else
                {
                    var request = JsonConvert.DeserializeObject<Request>(ReadBody(context)) ?? new Request();
                    if (!_acceptedLicences.Contains(OwnerOf(request)))
                    {
                        Refuse(context, 403, "The licence could not be validated.");
                        return;
                    }

                    var library = LibraryOf(request);
                    switch (path)
                    {
                        case "/api/custom-chimes/list": ReplyJson(context, 200, Listed(library)); break;
                        case "/api/tickets": Ticket(context, request); break;
                        case "/api/commit": Commit(context, request, library); break;
                        case "/api/custom-chimes/delete": Delete(context, request, library); break;
                        case "/api/speech": Speech(context, request, library); break;
                        default: Refuse(context, 404, "No such route."); break;
                    }
                }
            }
        }

        /// <summary>
        /// For a test's own call only: the service then takes this licence identity as validated.
        /// </summary>
        public void AcceptLicence(string sku, string licenceKey, string domain, string hash)
        {
            lock (_libraries)
            {
                _acceptedLicences.Add(OwnerOf(new Request { Sku = sku, LicenceKey = licenceKey, Domain = domain, Hash = hash }));
            }
        }

        private void Ticket(HttpListenerContext context, Request request)
        {
            if (request.Slot < 1 || request.Slot > _limits.Slots)
            {
                Refuse(context, 400, "Slot " + request.Slot + " is out of range; slots are 1 to " + _limits.Slots + ".");
                return;
            }

            if (request.SizeBytes < 1 || request.SizeBytes > _limits.MaxBytes)
            {
                Refuse(context, 400, "A recording must be 1 to " + _limits.MaxBytes + " bytes.");
                return;
            }

            var upload = new Upload
            {
                Id = Guid.NewGuid().ToString("N"),
                Owner = OwnerOf(request),
                Slot = request.Slot,
                Expires = DateTime.Now.AddSeconds(_limits.TicketSeconds)
            };
            _uploads[upload.Id] = upload;
            ReplyJson(context, 200, new { uploadId = upload.Id, uploadUrl = BaseUrl + "uploads/" + upload.Id, expiresInSeconds = _limits.TicketSeconds });
        }

        /// <summary>
        /// The upload address of a ticket takes the recording's bytes in a PUT.
        /// </summary>
        private void Receive(HttpListenerContext context, string uploadId)
        {
            Upload upload;
            if (!_uploads.TryGetValue(uploadId, out upload) || upload.Expires < DateTime.Now)
            {
                Refuse(context, 404, "Unknown upload id " + uploadId + ".");
                return;
            }

            using (var bytes = new MemoryStream())
            {
                context.Request.InputStream.CopyTo(bytes);
                upload.Bytes = bytes.ToArray();
            }

            ReplyJson(context, 200, new { uploadId = uploadId, sizeBytes = upload.Bytes.Length });
        }

        private void Commit(HttpListenerContext context, Request request, List<Entry> library)
        {
            Upload upload;
            if (request.UploadId == null || !_uploads.TryGetValue(request.UploadId, out upload) || upload.Expires < DateTime.Now
                || upload.Owner != OwnerOf(request) || upload.Slot != request.Slot)
            {
                Refuse(context, 404, "Unknown upload id " + request.UploadId + " for slot " + request.Slot + ".");
                return;
            }

            if (upload.Bytes == null)
            {
                Refuse(context, 409, "Nothing has been uploaded for upload id " + upload.Id + ".");
                return;
            }

            _uploads.Remove(upload.Id);
            library.RemoveAll(entry => entry.Kind == "upload" && entry.Slot == upload.Slot);
            var audio = Store(library, upload.Bytes, new Entry { Kind = "upload", Slot = upload.Slot, DisplayName = request.DisplayName });
            ReplyJson(context, 200, audio);
        }

        private void Delete(HttpListenerContext context, Request request, List<Entry> library)
        {
            // A speech entry is named by its id; an upload by its slot.
            var removed = string.IsNullOrEmpty(request.SpeechId)
                ? library.RemoveAll(entry => entry.Kind == "upload" && entry.Slot == request.Slot)
                : library.RemoveAll(entry => entry.Kind == "speech" && entry.Id == request.SpeechId);
            if (removed == 0)
            {
                Refuse(context, 404, string.IsNullOrEmpty(request.SpeechId)
                    ? "Slot " + request.Slot + " holds no recording."
                    : "Unknown speech id " + request.SpeechId + ".");
                return;
            }

            ReplyJson(context, 200, Listed(library));
        }

        private void Speech(HttpListenerContext context, Request request, List<Entry> library)
        {
            if (string.IsNullOrWhiteSpace(request.Text))
            {
                Refuse(context, 400, "There is no text to speak.");
                return;
            }

            // With no voice named, the first voice speaks.
            var voice = string.IsNullOrEmpty(request.Voice) ? _voices[0] : _voices.FirstOrDefault(item => item.Id == request.Voice);
            if (voice == null)
            {
                Refuse(context, 400, "Unknown voice " + request.Voice + ".");
                return;
            }

            // This stand-in has no speech engine: the utterance is silence as long as the words
            // would take to say.
            var words = request.Text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Length;
            var audio = Store(library, Silence(0.4 * words), new Entry { Kind = "speech", Text = request.Text, Voice = voice.Id });
            ReplyJson(context, 200, audio);
        }

        private Entry Store(List<Entry> library, byte[] bytes, Entry entry)
        {
            entry.Id = Guid.NewGuid().ToString("N");
            entry.Url = BaseUrl + "audio/" + entry.Id;
            entry.Seconds = SecondsOf(bytes);
            _audio[entry.Id] = bytes;
            library.Add(entry);
            return entry;
        }

        private void ServeAudio(HttpListenerContext context, string id)
        {
            byte[] bytes;
            if (!_audio.TryGetValue(id, out bytes))
            {
                Refuse(context, 404, "No audio " + id + ".");
                return;
            }

            context.Response.StatusCode = 200;
            context.Response.ContentType = "audio/wav";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// A listed entry carries the chime value the caller stores it under: "custom:" and the slot
        /// for an upload, "say:" and the id for speech.
        /// </summary>
        private static List<Entry> Listed(List<Entry> library)
        {
            return library.OrderBy(entry => entry.Kind == "upload" ? 0 : 1).ThenBy(entry => entry.Slot)
                .Select(entry => new Entry
                {
                    Id = entry.Kind == "upload" ? "custom:" + entry.Slot : "say:" + entry.Id,
                    Kind = entry.Kind,
                    Slot = entry.Slot,
                    DisplayName = entry.DisplayName ?? (entry.Kind == "upload" ? "Custom chime " + entry.Slot : entry.Text),
                    Url = entry.Url,
                    Seconds = entry.Seconds,
                    Text = entry.Text,
                    Voice = entry.Voice
                }).ToList();
        }

        private List<Entry> LibraryOf(Request request)
        {
            List<Entry> library;
            if (!_libraries.TryGetValue(OwnerOf(request), out library))
            {
                library = new List<Entry>();
                _libraries[OwnerOf(request)] = library;
            }

            return library;
        }

        /// <summary>
        /// Each caller's audio is kept apart by its identity fields.
        /// </summary>
        private static string OwnerOf(Request request)
        {
            return string.Join("|", request.Sku, request.LicenceKey, request.Domain, request.Hash);
        }

        private static double SecondsOf(byte[] wav)
        {
            // A WAV's byte rate is at offset 28 and its samples follow the 44-byte header.
            if (wav.Length <= 44 || Encoding.ASCII.GetString(wav, 0, 4) != "RIFF")
            {
                return 0;
            }

            return Math.Round((wav.Length - 44) / (double)BitConverter.ToInt32(wav, 28), 2);
        }

        private static byte[] Silence(double seconds)
        {
            // 8 kHz, 8-bit, mono: one byte a sample, 128 is silence.
            var samples = (int)(8000 * seconds);
            var wav = new MemoryStream();
            var writer = new BinaryWriter(wav);
            writer.Write(Encoding.ASCII.GetBytes("RIFF"));
            writer.Write(36 + samples);
            writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            writer.Write(16);
            writer.Write((short)1);
            writer.Write((short)1);
            writer.Write(8000);
            writer.Write(8000);
            writer.Write((short)1);
            writer.Write((short)8);
            writer.Write(Encoding.ASCII.GetBytes("data"));
            writer.Write(samples);
            writer.Write(Enumerable.Repeat((byte)128, samples).ToArray());
            return wav.ToArray();
        }

        private static void Refuse(HttpListenerContext context, int statusCode, string message)
        {
            ReplyJson(context, statusCode, new { message = message });
        }

        private class Request
        {
            [JsonProperty("sku")] public string Sku { get; set; }
            [JsonProperty("licenceKey")] public string LicenceKey { get; set; }
            [JsonProperty("domain")] public string Domain { get; set; }
            [JsonProperty("hash")] public string Hash { get; set; }
            [JsonProperty("slot")] public int Slot { get; set; }
            [JsonProperty("sizeBytes")] public long SizeBytes { get; set; }
            [JsonProperty("uploadId")] public string UploadId { get; set; }
            [JsonProperty("displayName")] public string DisplayName { get; set; }
            [JsonProperty("speechId")] public string SpeechId { get; set; }
            [JsonProperty("text")] public string Text { get; set; }
            [JsonProperty("voice")] public string Voice { get; set; }
        }

        private class Entry
        {
            [JsonProperty("id")] public string Id { get; set; }
            [JsonProperty("kind")] public string Kind { get; set; }
            [JsonProperty("slot")] public int Slot { get; set; }
            [JsonProperty("displayName")] public string DisplayName { get; set; }
            [JsonProperty("url")] public string Url { get; set; }
            [JsonProperty("seconds")] public double Seconds { get; set; }
            [JsonProperty("text")] public string Text { get; set; }
            [JsonProperty("voice")] public string Voice { get; set; }
        }

        private class Upload
        {
            public string Id { get; set; }
            public string Owner { get; set; }
            public int Slot { get; set; }
            public DateTime Expires { get; set; }
            public byte[] Bytes { get; set; }
        }

        private class Voice
        {
            public string Id { get; set; }
        }

        private class Limits
        {
            [JsonProperty("slots")] public int Slots { get; set; }
            [JsonProperty("maxBytes")] public long MaxBytes { get; set; }
            [JsonProperty("ticketSeconds")] public int TicketSeconds { get; set; }
        }
    }
}
