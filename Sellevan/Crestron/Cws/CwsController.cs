// PLACEHOLDER (issue 4)
using System;
using Sellevan.Cws.Interfaces;
using Sellevan.Logging.Abstractions;

namespace Sellevan.Crestron.Cws
{
    public class CwsController : ICwsController
    {
        public CwsController(string instanceId, ILog log) { }
        public void RegisterHandler(string route, Action<IHttpCwsRequest, IHttpCwsResponse> handler) { }
        public void Start() { }
        public void Stop() { }
        public string BaseUrlIp { get; }
    }
}
