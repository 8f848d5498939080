// PLACEHOLDER (issue 4)
using System.Threading.Tasks;
using Sellevan.Core.IO;
using Sellevan.Core.Utils;
using Sellevan.FileSystem.Abstractions;
using Sellevan.Logging.Abstractions;

namespace BaseComponent
{
    public class ZipFileReader { }
    public class ZipCompressedFileExtractor { public ZipCompressedFileExtractor(ZipFileReader r, IAsyncFileSystem fs, ILog log) { } }
    public class ComponentClient { public ComponentClient(IHttpClient c, string url, ZipCompressedFileExtractor e, ILog log) { } }
    public static class ComponentVersionChecker { public static Task CheckAndUpdateVersionAsync(string resourcePath, string webDir, string assetDir, string componentName, ManifestResourceLoader loader, ComponentClient client, IAsyncFileSystem fs, ZipCompressedFileExtractor ex, ILog log) => Task.CompletedTask; }
}
