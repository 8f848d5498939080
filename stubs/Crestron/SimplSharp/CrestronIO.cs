// Stand-in for the processor SDK's file system calls, over System.IO. The application root is the
// folder named by CRESTRON_ROOT, or crestron-root under the working folder.
using System;

namespace Crestron.SimplSharp.CrestronIO
{
    public static class Directory
    {
        public static string GetApplicationRootDirectory()
        {
            var root = Environment.GetEnvironmentVariable("CRESTRON_ROOT");
            if (string.IsNullOrEmpty(root))
            {
                root = System.IO.Path.Combine(Environment.CurrentDirectory, "crestron-root");
            }

            return System.IO.Path.GetFullPath(root);
        }

        public static void CreateDirectory(string path)
        {
            System.IO.Directory.CreateDirectory(path);
        }

        public static bool Exists(string path)
        {
            return System.IO.Directory.Exists(path);
        }

        public static string[] GetFiles(string path, string searchPattern)
        {
            return System.IO.Directory.GetFiles(path, searchPattern);
        }
    }

    public static class Path
    {
        public static string Combine(string path1, string path2)
        {
            return System.IO.Path.Combine(path1, path2);
        }

        public static string GetFileNameWithoutExtension(string path)
        {
            return System.IO.Path.GetFileNameWithoutExtension(path);
        }
    }
}
