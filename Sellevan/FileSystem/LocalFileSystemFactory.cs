// PLACEHOLDER (issue 4)
namespace Sellevan.FileSystem.Abstractions { public interface IAsyncFileSystem { } }
namespace Sellevan.FileSystem.Crestron.Core { public class LocalFileSystemFactory { public Sellevan.FileSystem.Abstractions.IAsyncFileSystem CreateAsyncFileSystem() => null; } }
