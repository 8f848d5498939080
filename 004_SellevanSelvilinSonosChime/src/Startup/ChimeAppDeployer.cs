using System.IO;
using Crestron.SimplSharp;
using Sellevan.Selvilin.SonosChime.Licensing;

namespace Sellevan.Selvilin.SonosChime.Startup
{
    /// <summary>
    /// Installs the chime setup app (one page, packed in this assembly) where the product wrapper's
    /// chime app URL points: &lt;web root&gt;/Components/SELLEVAN.SonosChime/index.html.
    /// </summary>
    public static class ChimeAppDeployer
    {
        private const string LogPrefix = "[SonosChime] ";
        private const string PageResource = "SELLEVAN.SonosChime.index.html";

        /// <summary>
        /// Writes the page over any older copy, so a driver update brings its own page.
        /// </summary>
        public static void Deploy()
        {
            var folder = CrestronFileHelperClass.BaseWebPath + "Components/SELLEVAN.SonosChime/";
            Directory.CreateDirectory(folder);

            using (var page = typeof(ChimeAppDeployer).Assembly.GetManifestResourceStream(PageResource))
            using (var file = File.Create(folder + "index.html"))
            {
                page.CopyTo(file);
            }

            CrestronConsole.PrintLine(LogPrefix + "Setup app deployed to " + folder);
        }
    }
}
