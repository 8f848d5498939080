// Serves, on 127.0.0.1 only, the replacements of the outside services the program talks to.
using System;
using System.IO;

namespace Services
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var data = Path.Combine(AppContext.BaseDirectory, "Data");

            using (var catalogue = new CatalogueService(7071, data))
            using (var customAudio = new CustomAudioService(7072, data))
            using (var irDatabase = new IrDatabaseService(7073, data))
            using (var sonos = new SonosService(7074, data))
            using (var unit = new GlobalCacheUnit(80, 4998, data))
            {
                Console.WriteLine("Chime catalogue      " + catalogue.BaseUrl);
                Console.WriteLine("Custom audio         " + customAudio.BaseUrl);
                Console.WriteLine("IR database and key  " + irDatabase.BaseUrl);
                Console.WriteLine("Sonos                " + sonos.BaseUrl);
                Console.WriteLine("Global Cache unit    http://127.0.0.1/ and TCP 127.0.0.1:4998");
                Console.WriteLine("Press Enter to stop.");
                Console.ReadLine();
            }
        }
    }
}
