using System.IO;
using Sellevan.Core.Utils;
using Sellevan.FileSystem.Crestron.Core;
using Sellevan.Logging.Abstractions;

namespace SELLEVAN.ProductsComponent
{
    /// <summary>
    /// Sets up the products component: the folder under the web root whose numbered JSON files
    /// the programmer's Components list reads, one per product web app.
    /// </summary>
    public class ProductsComponentLoader
    {
        private const string ComponentName = "SELLEVAN.ProductsComponent";

        public ProductsComponentLoader(
            ILog log,
            string baseComponentsPath,
            string baseWebPath,
            LocalFileSystemFactory fileSystemFactory,
            IHttpClient httpClient,
            string baseAssetPath,
            string componentsFolder)
        {
            // Example: "<root>/html/" and "Components" give "<root>/html/Components/SELLEVAN.ProductsComponent".
            var folder = Path.Combine(baseWebPath, componentsFolder, ComponentName);
            Directory.CreateDirectory(folder);

            log.Event(LogEventLevel.Information, "Products component folder ready: " + folder);
        }
    }
}
