// Stand-in for the processor SDK's CWS request event arguments.
using System;

namespace Crestron.SimplSharp.WebScripting
{
    public class HttpCwsRequestEventArgs : EventArgs
    {
        public HttpCwsRequestEventArgs(HttpCwsContext context)
        {
            Context = context;
        }

        public HttpCwsContext Context { get; }
    }
}
