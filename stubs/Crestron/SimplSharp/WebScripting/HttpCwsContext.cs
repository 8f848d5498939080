// Stand-in for the processor SDK's CWS request context: one request and its response.
namespace Crestron.SimplSharp.WebScripting
{
    public class HttpCwsContext
    {
        internal HttpCwsContext(HttpCwsRequest request, HttpCwsResponse response)
        {
            Request = request;
            Response = response;
        }

        public HttpCwsRequest Request { get; }

        public HttpCwsResponse Response { get; }
    }
}
