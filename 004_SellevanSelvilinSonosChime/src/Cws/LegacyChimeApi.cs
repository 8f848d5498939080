// PLACEHOLDER (issue 6)
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Sellevan.SonosChime.Hardware.Models;

namespace Sellevan.Selvilin.SonosChime.Cws
{
    public class LegacyChimeApi : IDisposable
    {
        public LegacyChimeApi(Func<List<ChimePreset>> presets, Func<int, Task<ChimeResult>> play) { }
        public void RegisterOn(Sellevan.Crestron.Cws.CwsController controller) { }
        public void Dispose() { }
    }
}
