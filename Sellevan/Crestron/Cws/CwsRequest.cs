using System.Text.RegularExpressions;
using Sellevan.Cws.Interfaces;

namespace Sellevan.Crestron.Cws
{
    /// <summary>
    /// Fixed once built: the method, the URL, the route's match and the body already read as text.
    /// </summary>
    internal class CwsRequest : IHttpCwsRequest
    {
        private readonly string _contents;

        public CwsRequest(string httpMethod, string url, Match match, string contents)
        {
            HttpMethod = httpMethod;
            Url = url;
            this.match = match;
            _contents = contents;
        }

        public string HttpMethod { get; }

        public string Url { get; }

        public Match match { get; }

        public string GetContents()
        {
            return _contents;
        }
    }
}
