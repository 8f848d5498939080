// One short example per library and the host's part for each driver; the first argument picks one.
using System;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            // The examples run against stubs/Services unless a setting points elsewhere.
            UseUnlessSet("SELLEVAN_IRDB_URL", "http://127.0.0.1:7073");
            UseUnlessSet("SELLEVAN_CATALOGUE_URL", "http://127.0.0.1:7071/");
            UseUnlessSet("SELLEVAN_AUDIO_URL", "http://127.0.0.1:7072/");
            UseUnlessSet("SONOS_API_URL", "http://127.0.0.1:7074");

            switch (args.Length == 0 ? "" : args[0])
            {
                case "001": Example001.Run(); return 0;
                case "002": Example002.Run(); return 0;
                case "003": Example003.Run(); return 0;
                case "004": Example004.Run(); return 0;
                case "005": Example005.Run(); return 0;
                case "007": Example007.Run(); return 0;
                case "008": Example008.Run(); return 0;
                default:
                    Console.WriteLine("usage: Example 001|002|003|004|005|007|008");
                    return 1;
            }
        }

        private static void UseUnlessSet(string variable, string value)
        {
            if (Environment.GetEnvironmentVariable(variable) == null)
            {
                Environment.SetEnvironmentVariable(variable, value);
            }
        }
    }
}
