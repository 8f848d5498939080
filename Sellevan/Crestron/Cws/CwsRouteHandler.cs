using System;
using System.Text.RegularExpressions;
using Sellevan.Cws.Interfaces;

namespace Sellevan.Crestron.Cws
{
    /// <summary>
    /// A registered route: Url is the route as registered, a regular expression that must match
    /// the whole path below the controller.
    /// </summary>
    internal class CwsRouteHandler
    {
        private readonly Regex _regex;

        public CwsRouteHandler(string url, Action<IHttpCwsRequest, IHttpCwsResponse> handler)
        {
            Url = url;
            Handler = handler;
            _regex = new Regex("^(?:" + url + ")$");
        }

        public string Url { get; }

        public Action<IHttpCwsRequest, IHttpCwsResponse> Handler { get; }

        public Match Match(string path)
        {
            return _regex.Match(path);
        }
    }
}
