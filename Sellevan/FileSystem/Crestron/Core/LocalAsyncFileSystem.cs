using System.Threading.Tasks;
using Sellevan.FileSystem.Abstractions;

namespace Sellevan.FileSystem.Crestron.Core
{
    public class LocalAsyncFileSystem : IAsyncFileSystem
    {
        public Task<bool> FileExistsAsync(string path)
        {
            // File.Exists also gives false for a folder or an invalid path; the synchronous result
            // is wrapped in a finished task.
            return Task.FromResult(System.IO.File.Exists(path));
        }

        public Task<string> ReadAllTextAsync(string path)
        {
            return System.IO.File.ReadAllTextAsync(path);
        }

        public Task WriteAllBytesAsync(string path, byte[] bytes)
        {
            // CreateDirectory does nothing when the folder already exists.
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
            return System.IO.File.WriteAllBytesAsync(path, bytes);
        }
    }
}
