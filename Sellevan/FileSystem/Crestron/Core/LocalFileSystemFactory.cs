using Sellevan.FileSystem.Abstractions;

namespace Sellevan.FileSystem.Crestron.Core
{
    /// <summary>
    /// Gives the processor's local file system.
    /// </summary>
    public class LocalFileSystemFactory
    {
        public IAsyncFileSystem CreateAsyncFileSystem()
        {
            return new LocalAsyncFileSystem();
        }
    }
}
