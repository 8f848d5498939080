// Voices, speech and a recording in a slot through part 008's CustomAudioClient (start stubs/Services first).
using System;
using System.Linq;
using System.Net.Http;
using Sellevan.SonosChime.Hardware;

namespace Example
{
    public static class Example008
    {
        public static void Run()
        {
            var url = Environment.GetEnvironmentVariable("SELLEVAN_AUDIO_URL");
            var client = new CustomAudioClient(url, "example-key", Console.WriteLine);
            // The service keeps each caller's audio apart by these fields; it does not check them.
            var identity = new LicenceIdentity { Sku = "example-sku", LicenceKey = "example-licence-key", Domain = "example.local" };

            var voices = client.GetVoicesAsync().GetAwaiter().GetResult();
            Console.WriteLine("Voices: " + string.Join(", ", voices.Value.Select(voice => voice.Id)));

            var speech = client.SpeakAsync(identity, "Someone is at the front door", voices.Value[0].Id).GetAwaiter().GetResult();
            Console.WriteLine("Speech " + speech.Value.Id + " (" + speech.Value.Seconds + " s) at " + speech.Value.Url);

            var recording = new byte[800];
            var ticket = client.CreateTicketAsync(identity, 1, recording.Length).GetAwaiter().GetResult();
            Console.WriteLine("Upload ticket " + ticket.Value.UploadId + ": PUT to " + ticket.Value.UploadUrl);
            using (var http = new HttpClient())
            {
                http.PutAsync(ticket.Value.UploadUrl, new ByteArrayContent(recording)).GetAwaiter().GetResult().EnsureSuccessStatusCode();
            }

            var commit = client.CommitAsync(identity, 1, ticket.Value.UploadId, "Front door").GetAwaiter().GetResult();
            Console.WriteLine("Committed " + commit.Value.Id + " \"" + commit.Value.DisplayName + "\"");

            var list = client.ListAsync(identity).GetAwaiter().GetResult();
            Console.WriteLine("Listed: " + string.Join(", ", list.Value.Select(audio => audio.Id + " \"" + audio.DisplayName + "\"")));

            var left = client.DeleteAsync(identity, 1, null).GetAwaiter().GetResult();
            Console.WriteLine("After deleting slot 1: " + string.Join(", ", left.Value.Select(audio => audio.Id)));

            var refused = client.CreateTicketAsync(identity, 99, recording.Length).GetAwaiter().GetResult();
            Console.WriteLine("Ticket for slot 99: success " + refused.Success + ", message: " + refused.Message);
        }
    }
}
