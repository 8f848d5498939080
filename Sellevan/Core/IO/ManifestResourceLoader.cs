using System.IO;
using System.Reflection;

namespace Sellevan.Core.IO
{
    /// <summary>
    /// Reads resources embedded in an assembly.
    /// </summary>
    public class ManifestResourceLoader
    {
        private readonly Assembly _assembly;

        public ManifestResourceLoader(Assembly assembly)
        {
            _assembly = assembly;
        }

        /// <summary>
        /// Throws FileNotFoundException when the assembly has no such resource.
        /// </summary>
        public Stream GetResourceStream(string resourceName)
        {
            return _assembly.GetManifestResourceStream(resourceName)
                ?? throw new FileNotFoundException("No embedded resource " + resourceName + " in " + _assembly.GetName().Name);
        }
    }
}
