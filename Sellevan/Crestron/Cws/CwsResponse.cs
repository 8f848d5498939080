using Sellevan.Cws.Interfaces;

namespace Sellevan.Crestron.Cws
{
    /// <summary>
    /// Collects what a handler answers; the controller writes it out when the handler returns.
    /// </summary>
    internal class CwsResponse : IHttpCwsResponse
    {
        public int StatusCode { get; private set; } = 200;

        public string ContentType { get; private set; } = "text/plain";

        public string Content { get; private set; } = "";

        public void SetStatusCode(int statusCode)
        {
            StatusCode = statusCode;
        }

        public void SetContentType(string contentType)
        {
            ContentType = contentType;
        }

        public void SetContent(string content)
        {
            Content = content;
        }
    }
}
