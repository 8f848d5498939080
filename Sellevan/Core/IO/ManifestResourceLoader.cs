// PLACEHOLDER (issue 4)
namespace Sellevan.Core.IO
{
    public class ManifestResourceLoader { public ManifestResourceLoader(System.Reflection.Assembly a) { } }
    public static class EmbeddedResources { public static T ConvertJson<T>(System.Reflection.Assembly a, string name) => default(T); }
}
