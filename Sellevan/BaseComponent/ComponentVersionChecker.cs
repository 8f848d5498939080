using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Sellevan.Core.IO;
using Sellevan.FileSystem.Abstractions;
using Sellevan.Logging.Abstractions;

namespace BaseComponent
{
    /// <summary>
    /// Keeps a web component's installed copy at the newest of the embedded build and the server's
    /// build.
    /// </summary>
    public static class ComponentVersionChecker
    {
        /// <summary>
        /// Installs the embedded web component when none is installed or the installed one is
        /// older, then takes the component server's build when it is newer still. Every failure is
        /// logged, none is thrown.
        /// </summary>
        public static async Task CheckAndUpdateVersionAsync(string resourcePath, string webComponentDirectoryPath, string assetComponentDirectoryPath,
            string componentName, ManifestResourceLoader loader, ComponentClient client, IAsyncFileSystem fileSystem,
            ZipCompressedFileExtractor extractor, ILog log)
        {
            string installed;
            try
            {
                // Read before anything is written, so the embedded build is compared against what
                // was on disk.
                installed = await extractor.InstalledVersionAsync(webComponentDirectoryPath);
                var embedded = extractor.Read(loader.GetResourceStream(resourcePath));
                // The version now installed, either the embedded one or the one already there, is
                // what the server build must beat.
                installed = await InstallWhenNewerAsync(embedded, installed, webComponentDirectoryPath, assetComponentDirectoryPath, componentName, extractor, log);
            }
            catch (Exception e)
            {
                log.Exception(e, "Error installing the embedded " + componentName);
                // Without a known installed version the server build is not tried.
                return;
            }

            try
            {
                var latest = await client.GetLatestComponentAsync(componentName);
                await InstallWhenNewerAsync(latest, installed, webComponentDirectoryPath, assetComponentDirectoryPath, componentName, extractor, log);
            }
            catch (Exception e)
            {
                // Failures of both the download and the install of the server build are logged
                // here at debug level.
                log.Event(LogEventLevel.Debug, "Component server not available for " + componentName + ": " + e.Message);
            }
        }

        private static async Task<string> InstallWhenNewerAsync(IDictionary<string, byte[]> component, string installed, string webComponentDirectoryPath,
            string assetComponentDirectoryPath, string componentName, ZipCompressedFileExtractor extractor, ILog log)
        {
            var version = ZipCompressedFileExtractor.VersionOf(component);
            // A null installed version means nothing is on disk, so any build installs. Versions
            // compare by number, so 1.10.0 is newer than 1.9.2 and an equal one is not
            // reinstalled.
            if (installed != null && new Version(version) <= new Version(installed))
            {
                log.Event(LogEventLevel.Debug, $"{componentName} {installed} is installed; {version} is not newer");
                return installed;
            }

            // Files are overwritten in place; files of the old build that are not in the new zip
            // remain.
            await extractor.ExtractAsync(component, webComponentDirectoryPath, assetComponentDirectoryPath);
            log.Event(LogEventLevel.Debug, $"Installed {componentName} {version}");
            return version;
        }
    }
}
