using Newtonsoft.Json.Linq;

namespace Sellevan.Licencing.Common.Models
{
    /// <summary>
    /// The licence server's version information of a product; Message is the server's answer as given.
    /// </summary>
    public class VersionInfo
    {
        public JToken Message { get; set; }
    }
}
