/*
 * Pairs a chime file name with its description text.
 */
namespace Sellevan.SonosChime.Hardware.Models
{
    public class ChimeCatalogueEntry
    {
        public string FileName { get; set; }

        public string Description { get; set; }
    }
}
