/*
 * Describes one custom chime, either an uploaded recording or synthesised speech, with its id,
 * slot, URL, length and text.
 */
namespace Sellevan.SonosChime.Hardware.Models
{
    public class CustomAudio
    {
        public string Id { get; set; }

        public string Kind { get; set; }

        public int Slot { get; set; }                       // upload slots only

        public string DisplayName { get; set; }

        public string Url { get; set; }

        public double Seconds { get; set; }

        public string Text { get; set; }                    // speech only

        public string Voice { get; set; }                   // speech only

        /// <summary>
        /// True only on an exact, case-sensitive match with "upload", the Kind that the client's
        /// AsUpload sets.
        /// </summary>
        public bool IsUpload => Kind == "upload";
    }
}
