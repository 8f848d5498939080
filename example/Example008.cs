// Voices, and the licensed calls of part 008's CustomAudioClient refused (start stubs/Services first).
using System;
using System.Linq;
using Sellevan.SonosChime.Hardware;

namespace Example
{
    public static class Example008
    {
        public static void Run()
        {
            var url = Environment.GetEnvironmentVariable("SELLEVAN_AUDIO_URL");
            var client = new CustomAudioClient(url, "example-key", Console.WriteLine);
            // The service serves these calls only for a licence the licence server validated, and
            // no licence validates here.
            var identity = new LicenceIdentity { Sku = "example-sku", LicenceKey = "example-licence-key", Domain = "example.local" };

            var voices = client.GetVoicesAsync().GetAwaiter().GetResult();
            Console.WriteLine("Voices: " + string.Join(", ", voices.Value.Select(voice => voice.Id)));

            Show("Speech", client.SpeakAsync(identity, "Someone is at the front door", voices.Value[0].Id).GetAwaiter().GetResult());
            Show("Upload ticket for slot 1", client.CreateTicketAsync(identity, 1, 800).GetAwaiter().GetResult());
            Show("Commit to slot 1", client.CommitAsync(identity, 1, "example-upload", "Front door").GetAwaiter().GetResult());
            Show("List", client.ListAsync(identity).GetAwaiter().GetResult());
            Show("Delete slot 1", client.DeleteAsync(identity, 1, null).GetAwaiter().GetResult());
        }

        private static void Show<T>(string call, CustomAudioResult<T> result)
        {
            Console.WriteLine(call + ": success " + result.Success + ", message: " + result.Message);
        }
    }
}
