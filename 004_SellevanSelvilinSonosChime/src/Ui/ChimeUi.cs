using System.Collections.Generic;
using System.Xml.Linq;
using Sellevan.SonosChime.Hardware.Models;

namespace Sellevan.Selvilin.SonosChime.Ui
{
    /// <summary>
    /// Builds the driver's uidefinitions.xml: the chime status, and one button per playable preset
    /// that runs its playChime_N command.
    /// </summary>
    public static class ChimeUi
    {
        public static string Build(IList<ChimePreset> playablePresets, bool sonosAuthenticated)
        {
            var buttons = new XElement("buttons");

            foreach (var preset in playablePresets)
            {
                // The buttons stay in the layout while Sonos is not connected, but cannot be pressed.
                buttons.Add(new XElement("button",
                    new XAttribute("id", "chime" + preset.Id),
                    new XAttribute("label", preset.Name ?? "Chime " + preset.Id),
                    new XAttribute("command", "extension:doCommand"),
                    new XAttribute("parameter", "playChime_" + preset.Id),
                    new XAttribute("enabled", sonosAuthenticated ? "true" : "false")));
            }

            var ui = new XDocument(
                new XDeclaration("1.0", "utf-8", null),
                new XElement("uidefinitions",
                    new XElement("status",
                        new XAttribute("property", "chimeStatus"),
                        new XAttribute("connected", sonosAuthenticated ? "true" : "false")),
                    buttons));

            return ui.Declaration + "\n" + ui;
        }
    }
}
