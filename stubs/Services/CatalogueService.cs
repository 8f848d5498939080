// PLACEHOLDER (issue 2)
using System.Net;

namespace Services
{
    public class CatalogueService : HttpService
    {
        public CatalogueService(int port, string dataDirectory) : base(port) { }

        protected override void Handle(HttpListenerContext context) { Reply(context, 404, "{}"); }
    }
}
