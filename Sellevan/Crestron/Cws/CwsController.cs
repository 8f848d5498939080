using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using global::Crestron.SimplSharp;
using global::Crestron.SimplSharp.WebScripting;
using Newtonsoft.Json;
using Sellevan.Cws;
using Sellevan.Cws.Interfaces;
using Sellevan.Logging.Abstractions;

namespace Sellevan.Crestron.Cws
{
    /// <summary>
    /// One web scripting server at /cws/&lt;instanceId&gt;/ on the processor. Each request path below it is
    /// matched whole against the registered routes in the order they were registered; the first
    /// match handles it.
    /// </summary>
    public class CwsController : ICwsController
    {
        private readonly string _instanceId;
        private readonly ILog _log;
        /// <summary>
        /// Guarded by locking the list itself. Requests route over a copy, so registration may go
        /// on while requests are being served.
        /// </summary>
        private readonly List<CwsRouteHandler> _routeHandlers = new List<CwsRouteHandler>();
        private HttpCwsServer _server;

        public CwsController(string instanceId, ILog log)
        {
            _instanceId = instanceId;
            _log = log;
        }

        /// <summary>
        /// e.g. http://127.0.0.1:8088/cws/&lt;instanceId&gt;/
        /// </summary>
        public string BaseUrlIp
        {
            get
            {
                // Read from adapter 0 on every access, so the URL follows an address change.
                var ip = CrestronEthernetHelper.GetEthernetParameter(CrestronEthernetHelper.ETHERNET_PARAMETER_TO_GET.GET_CURRENT_IP_ADDRESS, 0);
                return "http://" + ip + ":" + HttpCwsServer.Port + "/cws/" + _instanceId + "/";
            }
        }

        public void RegisterHandler(string route, Action<IHttpCwsRequest, IHttpCwsResponse> handler)
        {
            lock (_routeHandlers)
            {
                _routeHandlers.Add(new CwsRouteHandler(route, handler));
            }
        }

        public void Start()
        {
            // The instance id is in the server path, so controllers with different ids on one
            // processor keep separate prefixes.
            _server = new HttpCwsServer("/cws/" + _instanceId);
            _server.ReceivedRequestEvent += OnReceivedRequest;
            _server.Register();
            _log.Event(LogEventLevel.Debug, "CWS started at " + BaseUrlIp);
        }

        public void Stop()
        {
            // Stop before Start, or a second Stop, does nothing.
            if (_server == null)
            {
                return;
            }

            _server.ReceivedRequestEvent -= OnReceivedRequest;
            _server.Unregister();
            // Dropped so that a later Start registers a new server.
            _server = null;
        }

        private void OnReceivedRequest(object sender, HttpCwsRequestEventArgs args)
        {
            var request = args.Context.Request;
            // Routes are written without a leading slash: "/a/b" is matched as "a/b".
            var path = request.PathInfo.TrimStart('/');
            var response = new CwsResponse();

            CwsRouteHandler[] routes;
            lock (_routeHandlers)
            {
                // Handlers run on this copy without holding the lock, so other threads can
                // register meanwhile.
                routes = _routeHandlers.ToArray();
            }

            // The first match in registration order wins, so an earlier, broader route hides a
            // later one.
            var route = routes.Select(x => new { Handler = x, Match = x.Match(path) }).FirstOrDefault(x => x.Match.Success);
            // An unmatched path gets a 404 JSend fail, and its body is never read.
            if (route == null)
            {
                _log.Event(LogEventLevel.Verbose, "No route for " + request.HttpMethod + " " + path);
                response.SetStatusCode(404);
                response.SetContentType(HttpCwsResources.ContentTypeJson);
                response.SetContent(JsonConvert.SerializeObject(new JsendResponse
                {
                    Status = ApiStatus.Fail,
                    Data = "No route for " + path
                }));
            }
            else
            {
                string contents;
                // The whole body is read as text before the handler runs.
                using (var reader = new StreamReader(request.InputStream))
                {
                    contents = reader.ReadToEnd();
                }

                _log.Event(LogEventLevel.Verbose, request.HttpMethod + " " + path);
                try
                {
                    route.Handler.Handler(new CwsRequest(request.HttpMethod, request.Url.ToString(), route.Match, contents), response);
                }
                catch (Exception e)
                {
                    _log.Exception(e, "Error handling " + request.HttpMethod + " " + path);
                    response.Error(e);
                }
            }

            // Whatever the handler left (by default 200, text/plain and an empty body) is written
            // in one go.
            args.Context.Response.StatusCode = response.StatusCode;
            args.Context.Response.ContentType = response.ContentType;
            args.Context.Response.Write(response.Content, true);
        }
    }
}
