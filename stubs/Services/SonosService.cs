// PLACEHOLDER (issue 6)
using System.Net;

namespace Services
{
    public class SonosService : HttpService
    {
        public SonosService(int port, string dataDirectory) : base(port) { }

        protected override void Handle(HttpListenerContext context) { Reply(context, 404, "{}"); }
    }
}
