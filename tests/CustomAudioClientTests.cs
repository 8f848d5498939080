using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Sellevan.SonosChime.Hardware;
using Sellevan.SonosChime.Hardware.Models;
using Services;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Part 008's CustomAudioClient against the shared custom audio service; each test is a caller
    /// of its own (the service keeps audio apart by the identity fields), whose licence the test
    /// has the service accept.
    /// </summary>
    public class CustomAudioClientTests
    {
        private readonly List<string> _log = new List<string>();
        /// <summary>
        /// xUnit builds a new instance for each test, so every test has its own licence key and
        /// sees only its own audio on the shared service; the Assert.Single checks below depend on
        /// this.
        /// </summary>
        private readonly LicenceIdentity _identity = new LicenceIdentity { Sku = "test-sku", LicenceKey = Guid.NewGuid().ToString("N"), Domain = "test.local" };
        private readonly CustomAudioClient _client;

        public CustomAudioClientTests()
        {
            _client = new CustomAudioClient(SharedServices.CustomAudio.BaseUrl, "test-key", _log.Add);
            // The service refuses an identity it has not accepted (see the stranger test), so this
            // has to happen before any call.
            SharedServices.CustomAudio.AcceptLicence(_identity.Sku, _identity.LicenceKey, _identity.Domain, _identity.Hash);
        }

        private static byte[] Recording()
        {
            return File.ReadAllBytes(Path.Combine(SharedServices.Data, "catalogue", "ding-dong.wav"));
        }

        private async Task<CustomAudio> Upload(int slot, string displayName)
        {
            // The ticket is sized to the recording's byte length, and the PUT below sends those
            // same bytes.
            var ticket = await _client.CreateTicketAsync(_identity, slot, Recording().Length);
            using (var http = new HttpClient())
            {
                (await http.PutAsync(ticket.Value.UploadUrl, new ByteArrayContent(Recording()))).EnsureSuccessStatusCode();
            }

            // Commit only after the PUT has succeeded. With a null display name the service picks
            // one, as in slot 2 giving "Custom chime 2".
            return (await _client.CommitAsync(_identity, slot, ticket.Value.UploadId, displayName)).Value;
        }

        [Fact]
        public async Task ListsTheVoices()
        {
            var voices = await _client.GetVoicesAsync();

            var expected = JArray.Parse(File.ReadAllText(Path.Combine(SharedServices.Data, "customaudio", "voices.json"))).Select(voice => (string)voice["Id"]);
            Assert.True(voices.Success);
            Assert.Equal(expected, voices.Value.Select(voice => voice.Id));
        }

        [Fact]
        public async Task SpeaksTextAsASpeechEntryListedUnderTheSameId()
        {
            var speech = await _client.SpeakAsync(_identity, "Welcome home", "en-GB-male");

            Assert.True(speech.Success);
            Assert.Equal(ChimeSourceKind.Speech, ChimeSource.KindOf(speech.Value.Id));
            Assert.Equal("speech", speech.Value.Kind);
            Assert.Equal("Welcome home", speech.Value.DisplayName);
            // The fresh identity holds only this speech entry.
            var listed = Assert.Single((await _client.ListAsync(_identity)).Value);
            Assert.Equal(speech.Value.Id, listed.Id);
            Assert.Equal(speech.Value.Url, listed.Url);
        }

        [Fact]
        public async Task StoresAnUploadedRecordingInItsSlot()
        {
            var committed = await Upload(2, null);

            Assert.Equal("custom:2", committed.Id);
            Assert.Equal("upload", committed.Kind);
            Assert.Equal("Custom chime 2", committed.DisplayName);
            var listed = Assert.Single((await _client.ListAsync(_identity)).Value);
            Assert.Equal("custom:2", listed.Id);
            using (var http = new HttpClient())
            {
                Assert.Equal(Recording(), await http.GetByteArrayAsync(listed.Url));
            }
        }

        [Fact]
        public async Task DeletesSpeechByItsIdAndARecordingByItsSlot()
        {
            await Upload(1, "Front door");
            var speech = (await _client.SpeakAsync(_identity, "Welcome home", null)).Value;

            // As SonosChimeEntity sends it: the speech id without its "say:" prefix, and no id for a slot.
            var afterSpeech = await _client.DeleteAsync(_identity, 0, speech.Id.Substring(ChimeSource.SpeechPrefix.Length));
            // A recording is deleted by its slot with no id. After both deletes nothing is left.
            var afterSlot = await _client.DeleteAsync(_identity, 1, null);

            // Once the speech is deleted, only the slot 1 recording remains.
            Assert.Equal("custom:1", Assert.Single(afterSpeech.Value).Id);
            Assert.True(afterSlot.Success);
            Assert.Empty(afterSlot.Value);
        }

        [Fact]
        public async Task AnIdentityNeverAcceptedIsRefusedWithTheServicesMessage()
        {
            // This key is never passed to AcceptLicence.
            var stranger = new LicenceIdentity { Sku = "test-sku", LicenceKey = Guid.NewGuid().ToString("N"), Domain = "test.local" };

            var speech = await _client.SpeakAsync(stranger, "Welcome home", null);
            var commit = await _client.CommitAsync(stranger, 1, "no-such-upload", "Front door");

            Assert.False(speech.Success);
            Assert.False(commit.Success);
            Assert.Equal("The licence could not be validated.", speech.Message);
            Assert.Equal(speech.Message, commit.Message);
            // Each refused call logs exactly one line carrying the service's own message, in call
            // order.
            Assert.Equal(new[] { "Custom audio: speech refused — " + speech.Message, "Custom audio: commit refused — " + speech.Message }, _log);
        }

        [Fact]
        public async Task AnUnreachableServiceGivesAFixedMessageAndLogsTheCause()
        {
            // Nothing listens on this port, so every call fails to connect.
            var client = new CustomAudioClient("http://127.0.0.1:" + HttpService.FreePort(), "test-key", _log.Add);

            var list = await client.ListAsync(_identity);
            var voices = await client.GetVoicesAsync();

            Assert.False(list.Success);
            Assert.False(voices.Success);
            Assert.Equal("Could not reach the custom audio service. Check the processor's internet connection.", list.Message);
            Assert.Equal(list.Message, voices.Message);
            Assert.All(_log, line => Assert.StartsWith("Custom audio service unreachable: ", line));
            // One log line per failed call: one for the list and one for the voices.
            Assert.Equal(2, _log.Count);
        }
    }
}
