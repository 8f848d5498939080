using System.Threading.Tasks;

namespace Sellevan.FileSystem.Abstractions
{
    public interface IAsyncFileSystem
    {
        Task<bool> FileExistsAsync(string path);

        Task<string> ReadAllTextAsync(string path);

        /// <summary>
        /// Creates the file's folder when it is missing, and replaces the file when it exists.
        /// </summary>
        Task WriteAllBytesAsync(string path, byte[] bytes);
    }
}
