using System.Text.RegularExpressions;

namespace Sellevan.Cws.Interfaces
{
    public interface IHttpCwsRequest
    {
        string HttpMethod { get; }

        /// <summary>
        /// The full URL, query string included.
        /// </summary>
        string Url { get; }

        /// <summary>
        /// The route's match on the request path; a {Name} in the route is the group "Name".
        /// </summary>
        Match match { get; }

        string GetContents();
    }
}
