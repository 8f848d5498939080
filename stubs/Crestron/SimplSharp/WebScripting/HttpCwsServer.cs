// Stand-in for the processor SDK's web scripting server (CWS): a server registered for a base path
// such as /cws/<instanceId> receives every request below that path from the processor's web server.
using System;

namespace Crestron.SimplSharp.WebScripting
{
    public class HttpCwsServer
    {
        public HttpCwsServer(string basePath)
        {
            BasePath = basePath.TrimEnd('/');
        }

        public string BasePath { get; }

        /// <summary>
        /// The port of the processor's web server on 127.0.0.1 (CRESTRON_CWS_PORT, default 8088).
        /// </summary>
        public static int Port
        {
            get { return WebServer.Port; }
        }

        public event EventHandler<HttpCwsRequestEventArgs> ReceivedRequestEvent;

        public bool Register()
        {
            return WebServer.Register(this);
        }

        public bool Unregister()
        {
            return WebServer.Unregister(this);
        }

        internal void OnReceivedRequest(HttpCwsContext context)
        {
            ReceivedRequestEvent?.Invoke(this, new HttpCwsRequestEventArgs(context));
        }
    }
}
