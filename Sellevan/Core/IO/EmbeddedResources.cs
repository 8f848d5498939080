using System.IO;
using System.Reflection;
using Newtonsoft.Json;

namespace Sellevan.Core.IO
{
    public static class EmbeddedResources
    {
        /// <summary>
        /// Deserializes an embedded JSON resource; throws FileNotFoundException when it is missing.
        /// </summary>
        public static T ConvertJson<T>(Assembly assembly, string resourceName)
        {
            using (var reader = new StreamReader(new ManifestResourceLoader(assembly).GetResourceStream(resourceName)))
            {
                return JsonConvert.DeserializeObject<T>(reader.ReadToEnd());
            }
        }
    }
}
