// Lists the chime catalogue through part 001 (start stubs/Services first).
using System;
using AzureFunction.Library;
using AzureFunction.Library.Service.Abstract;

namespace Example
{
    public static class Example001
    {
        public static void Run()
        {
            var url = Environment.GetEnvironmentVariable("SELLEVAN_CATALOGUE_URL");
            var chimes = new Hardware(url, "example-key").Call<ChimeService>();

            // GetResult rethrows the task's own exception rather than an AggregateException.
            var all = chimes.GetAllChimesEndpoint().GetAwaiter().GetResult();
            Console.WriteLine("Chimes (" + all.StatusCode + ") in " + all.container + ": " + string.Join(", ", all.files));

            var names = chimes.GetAllChimeNamesEndpoint().GetAwaiter().GetResult();
            foreach (var file in names.files)
            {
                Console.WriteLine("  " + file.filename + ": " + file.description);
            }

            // Uses the first listed name, so this needs at least one file in the catalogue.
            var chime = chimes.GetChimeByFileNameEndpoint(names.container, names.files[0].filename).GetAwaiter().GetResult();
            Console.WriteLine(names.files[0].filename + " (" + chime.StatusCode + ") is at " + chime.filename);

            // Only NotImplementedException is caught; any other exception from the empty-key call
            // ends Run.
            try
            {
                new Hardware(url, "").Call<ChimeService>();
            }
            catch (NotImplementedException ex)
            {
                Console.WriteLine("With no key: " + ex.Message);
            }
        }
    }
}
