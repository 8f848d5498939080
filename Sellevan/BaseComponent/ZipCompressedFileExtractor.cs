using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Sellevan.FileSystem.Abstractions;
using Sellevan.Logging.Abstractions;

namespace BaseComponent
{
    /// <summary>
    /// Unpacks a zipped web component: files under assets/ go to the asset folder, the rest to the
    /// component's web folder. The zip's version.txt holds the component's version.
    /// </summary>
    public class ZipCompressedFileExtractor
    {
        private const string AssetsFolder = "assets/";
        private const string VersionFile = "version.txt";

        private readonly ZipFileReader _reader;
        private readonly IAsyncFileSystem _fileSystem;
        private readonly ILog _log;

        public ZipCompressedFileExtractor(ZipFileReader reader, IAsyncFileSystem fileSystem, ILog log)
        {
            _reader = reader;
            _fileSystem = fileSystem;
            _log = log;
        }

        public IDictionary<string, byte[]> Read(Stream zipStream)
        {
            return _reader.ReadEntries(zipStream);
        }

        /// <summary>
        /// The version in the component's version.txt, or null when it has none.
        /// </summary>
        public static string VersionOf(IDictionary<string, byte[]> entries)
        {
            byte[] version;
            return entries.TryGetValue(VersionFile, out version) ? Encoding.UTF8.GetString(version).Trim() : null;
        }

        public async Task ExtractAsync(IDictionary<string, byte[]> entries, string webComponentDirectoryPath, string assetComponentDirectoryPath)
        {
            foreach (var entry in entries)
            {
                var target = entry.Key.StartsWith(AssetsFolder)
                    ? Path.Combine(assetComponentDirectoryPath, entry.Key.Substring(AssetsFolder.Length))
                    : Path.Combine(webComponentDirectoryPath, entry.Key);
                await _fileSystem.WriteAllBytesAsync(target, entry.Value);
            }

            _log.Event(LogEventLevel.Debug, $"Extracted {entries.Count} files to {webComponentDirectoryPath}");
        }

        /// <summary>
        /// The version of the component installed in the web folder, or null when none is.
        /// </summary>
        public async Task<string> InstalledVersionAsync(string webComponentDirectoryPath)
        {
            var path = Path.Combine(webComponentDirectoryPath, VersionFile);
            return await _fileSystem.FileExistsAsync(path) ? (await _fileSystem.ReadAllTextAsync(path)).Trim() : null;
        }
    }
}
