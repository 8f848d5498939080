// PLACEHOLDER (issue 6)
using System.Collections.Generic;
using Sellevan.SonosChime.Hardware.Models;

namespace Sellevan.Selvilin.SonosChime.Ui
{
    public static class ChimeUi { public static string Build(IList<ChimePreset> presets, bool sonosAuthenticated) => "<uidefinitions/>"; }
}
