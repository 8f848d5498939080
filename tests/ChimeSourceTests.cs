using Sellevan.SonosChime.Hardware;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Part 008's rules for reading a configured chime value.
    /// </summary>
    public class ChimeSourceTests
    {
        [Theory]
        [InlineData(null, ChimeSourceKind.None)]
        [InlineData("CUSTOM:3", ChimeSourceKind.Upload)]
        [InlineData("say:1f2e", ChimeSourceKind.Speech)]
        [InlineData("url:https://example.test/a.mp3", ChimeSourceKind.Url)]
        [InlineData("ding-dong.wav", ChimeSourceKind.Catalogue)]
        public void KindOfReadsThePrefix(string chime, ChimeSourceKind kind)
        {
            Assert.Equal(kind, ChimeSource.KindOf(chime));
            // Only upload and speech values count as stored. None, URL and catalogue values do
            // not.
            Assert.Equal(kind == ChimeSourceKind.Upload || kind == ChimeSourceKind.Speech, ChimeSource.IsStored(chime));
        }

        public static TheoryData<string, string> Urls => new TheoryData<string, string>
        {
            { "url: https://" + new string('a', ChimeSource.MaxUrlLength - 8) + " ", "https://" + new string('a', ChimeSource.MaxUrlLength - 8) },
            { "url:http://example.test/a.mp3", null },
            { "url:  ", null },
            { "https://example.test/a.mp3", null },
            { "url:https://" + new string('a', ChimeSource.MaxUrlLength - 7), null }
        };

        [Theory]
        [MemberData(nameof(Urls))]
        public void ExplicitUrlTakesOnlyAnHttpsAddressWithinTheLimit(string chime, string url)
        {
            Assert.Equal(url, ChimeSource.ExplicitUrl(chime));
        }

        /// <summary>
        /// The prefix is matched regardless of case, and a space may come before the number. A
        /// non-number, or a value of another kind, gives slot 0.
        /// </summary>
        [Theory]
        [InlineData("Custom: 4", 4)]
        [InlineData("custom:abc", 0)]
        [InlineData("say:12", 0)]
        public void SlotOfReadsTheSlotOfAnUploadValue(string chime, int slot)
        {
            Assert.Equal(slot, ChimeSource.SlotOf(chime));
        }

        [Theory]
        [InlineData(1)]
        public void SlotOfReadsBackForUpload(int slot)
        {
            Assert.Equal(ChimeSourceKind.Upload, ChimeSource.KindOf(ChimeSource.ForUpload(slot)));
            Assert.Equal(slot, ChimeSource.SlotOf(ChimeSource.ForUpload(slot)));
        }
    }
}
