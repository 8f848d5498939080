using System;
using System.IO;
using Services;

namespace Tests
{
    /// <summary>
    /// One of each replacement service per test process, started on first use on a free port, with the
    /// environment variable that points the program at it.
    /// </summary>
    public static class SharedServices
    {
        private static readonly Lazy<CatalogueService> LazyCatalogue = new Lazy<CatalogueService>(() =>
        {
            var service = new CatalogueService(HttpService.FreePort(), Data);
            Environment.SetEnvironmentVariable("SELLEVAN_CATALOGUE_URL", service.BaseUrl);
            return service;
        });

        private static readonly Lazy<CustomAudioService> LazyCustomAudio = new Lazy<CustomAudioService>(() =>
        {
            var service = new CustomAudioService(HttpService.FreePort(), Data);
            Environment.SetEnvironmentVariable("SELLEVAN_AUDIO_URL", service.BaseUrl);
            return service;
        });

        private static readonly Lazy<IrDatabaseService> LazyIrDatabase = new Lazy<IrDatabaseService>(() =>
        {
            var service = new IrDatabaseService(HttpService.FreePort(), Data);
            // Like the default address, with no trailing slash: the callers append "/key" and such.
            Environment.SetEnvironmentVariable("SELLEVAN_IRDB_URL", service.BaseUrl.TrimEnd('/'));
            return service;
        });

        /// <summary>
        /// stubs/Services' Data folder, copied beside the tests.
        /// </summary>
        public static string Data
        {
            get { return Path.Combine(AppContext.BaseDirectory, "Data"); }
        }

        public static CatalogueService Catalogue
        {
            get { return LazyCatalogue.Value; }
        }

        public static CustomAudioService CustomAudio
        {
            get { return LazyCustomAudio.Value; }
        }

        public static IrDatabaseService IrDatabase
        {
            get { return LazyIrDatabase.Value; }
        }
    }
}
