/*
 * Describes one text-to-speech voice: its id, language, gender and display name.
 */
namespace Sellevan.SonosChime.Hardware.Models
{
    public class ChimeVoice
    {
        public string Id { get; set; }

        public string Language { get; set; }

        public string Gender { get; set; }

        public string DisplayName { get; set; }
    }
}
