/*
 * Reply of /api/host/config: the secure setting and a link object for the network resource.
 */
using Newtonsoft.Json;

namespace Sellevan.GlobalCache.RestApi.ViewModels
{
    public class Config : ResponseBase
    {
        public string Secure { get; set; }
        public ResponseBase Network { get; set; }
    }
}
