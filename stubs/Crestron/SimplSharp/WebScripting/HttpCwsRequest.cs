// Stand-in for the processor SDK's CWS request, over an HttpListener request.
using System;
using System.IO;
using System.Net;

namespace Crestron.SimplSharp.WebScripting
{
    public class HttpCwsRequest
    {
        private readonly HttpListenerRequest _request;

        internal HttpCwsRequest(HttpListenerRequest request, string pathInfo)
        {
            _request = request;
            PathInfo = pathInfo;
        }

        public string HttpMethod
        {
            get { return _request.HttpMethod; }
        }

        public Uri Url
        {
            get { return _request.Url; }
        }

        /// <summary>
        /// The unescaped path below the server's base path: empty, or starting with "/".
        /// </summary>
        public string PathInfo { get; }

        public Stream InputStream
        {
            get { return _request.InputStream; }
        }
    }
}
