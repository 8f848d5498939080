// Stand-in for the processor SDK's CWS response, over an HttpListener response.
using System.Net;
using System.Text;

namespace Crestron.SimplSharp.WebScripting
{
    public class HttpCwsResponse
    {
        private readonly HttpListenerResponse _response;

        internal HttpCwsResponse(HttpListenerResponse response)
        {
            _response = response;
        }

        public int StatusCode
        {
            get { return _response.StatusCode; }
            set { _response.StatusCode = value; }
        }

        public string ContentType
        {
            get { return _response.ContentType; }
            set { _response.ContentType = value; }
        }

        public void Write(string content, bool endResponse)
        {
            var bytes = Encoding.UTF8.GetBytes(content ?? "");
            _response.ContentLength64 = bytes.Length;
            _response.OutputStream.Write(bytes, 0, bytes.Length);
            if (endResponse)
            {
                _response.Close();
            }
        }
    }
}
