using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Sellevan.Crestron.Cws;
using Sellevan.Cws;
using Sellevan.Cws.Interfaces;
using Sellevan.Logging;
using Sellevan.Logging.Abstractions;
using Sellevan.Selvilin.SonosChime.Cws;
using Xunit;

namespace Tests
{
    public class CwsControllerTests
    {
        public static ILog Log()
        {
            return LogFactory.GetLogger(null, null, null, new List<(string name, object property)>(), new SinkCondition());
        }

        /// <summary>
        /// Each handler echoes its name, method, "Id" group, body and full URL, joined with "|", so
        /// each assertion shows which handler got the request and what reached it.
        /// </summary>
        private static CwsController StartController(string instanceId, params (string route, string answer)[] routes)
        {
            var controller = new CwsController(instanceId, Log());
            foreach (var (route, answer) in routes)
            {
                // A route without an "Id" group yields an empty Value here rather than throwing.
                controller.RegisterHandler(route, (request, response) => Answer(response, answer + "|" + request.HttpMethod + "|" + request.match.Groups["Id"].Value + "|" + request.GetContents() + "|" + request.Url));
            }

            controller.Start();
            return controller;
        }

        private static void Answer(IHttpCwsResponse response, string data)
        {
            response.SetStatusCode(200);
            response.SetContentType(HttpCwsResources.ContentTypeJson);
            response.SetContent(new JObject { ["status"] = "success", ["data"] = data }.ToString());
        }

        private static async Task<(HttpStatusCode status, JObject body)> Send(HttpMethod method, string path, string body = null)
        {
            var request = new HttpRequestMessage(method, path);
            if (body != null)
            {
                request.Content = new StringContent(body, Encoding.UTF8, "application/json");
            }

            var response = await TestEnvironment.Processor.SendAsync(request);
            return (response.StatusCode, JObject.Parse(await response.Content.ReadAsStringAsync()));
        }

        [Fact]
        public async Task Routes_are_tried_in_order_and_match_the_whole_path()
        {
            // Routes are tried in registration order. "items/7/play" reaches "play" before the
            // broader routes, so "never" is never reached. Matching is anchored at both ends:
            // "/ticket/extra" and "xSELLEVAN…" both give 404.
            var controller = StartController("cws-order",
                ("SELLEVAN.SonosChime/2/custom-audio", "list"),
                ("SELLEVAN.SonosChime/2/custom-audio/ticket", "ticket"),
                ("items/(?<Id>[^/]+)/play", "play"),
                ("items/(?<Id>[^/]+)", "item"),
                ("items/(?<Id>[^/]+)/(?<Other>[^/]+)", "never"));
            try
            {
                Assert.StartsWith("list|GET|", (string)(await Send(HttpMethod.Get, "cws/cws-order/SELLEVAN.SonosChime/2/custom-audio")).body["data"]);
                Assert.StartsWith("ticket|", (string)(await Send(HttpMethod.Get, "cws/cws-order/SELLEVAN.SonosChime/2/custom-audio/ticket")).body["data"]);
                // The URL passed to the handler keeps the query string, and the Id group is just
                // "7".
                Assert.Equal("play|POST|7|{\"a\":1}|http://127.0.0.1:" + TestEnvironment.CwsPort + "/cws/cws-order/items/7/play?x=1",
                    (string)(await Send(HttpMethod.Post, "cws/cws-order/items/7/play?x=1", "{\"a\":1}")).body["data"]);
                // "%20" is decoded before matching, so the Id is "a b". With no body, the contents
                // field is empty.
                Assert.StartsWith("item|PUT|a b|", (string)(await Send(HttpMethod.Put, "cws/cws-order/items/a%20b")).body["data"]);

                var (status, body) = await Send(HttpMethod.Get, "cws/cws-order/SELLEVAN.SonosChime/2/custom-audio/ticket/extra");
                Assert.Equal(HttpStatusCode.NotFound, status);
                Assert.Equal("fail", (string)body["status"]);
                Assert.Equal(HttpStatusCode.NotFound, (await Send(HttpMethod.Get, "cws/cws-order/xSELLEVAN.SonosChime/2/custom-audio")).status);
            }
            finally
            {
                // Stopped in finally so a failed assertion still releases this instance's routes.
                controller.Stop();
            }
        }

        [Fact]
        public async Task A_throwing_handler_is_answered_with_a_JSend_error()
        {
            var controller = new CwsController("cws-throw", Log());
            controller.RegisterHandler("boom", (request, response) => throw new InvalidOperationException("broken"));
            controller.Start();
            try
            {
                var (status, body) = await Send(HttpMethod.Get, "cws/cws-throw/boom");
                // The exception does not escape. It becomes a 500 with JSend status "error".
                Assert.Equal(HttpStatusCode.InternalServerError, status);
                Assert.Equal("error", (string)body["status"]);
            }
            finally
            {
                controller.Stop();
            }
        }

        [Fact]
        public async Task Diag_lists_the_registered_routes_read_from_the_controller()
        {
            var controller = StartController("cws-diag", ("SELLEVAN.SonosChime/2/version", "v"));
            // Constructing DiagApi registers its diag route on the controller. It is listed after
            // the routes registered earlier.
            new DiagApi(controller, () => new DiagInfo());
            try
            {
                var (_, body) = await Send(HttpMethod.Get, "cws/cws-diag/SELLEVAN.SonosChime/2/diag");
                Assert.Equal(new[] { "SELLEVAN.SonosChime/2/version", "SELLEVAN.SonosChime/2/diag" }, body["data"]["RegisteredRoutes"].ToObject<string[]>());
            }
            finally
            {
                controller.Stop();
            }
        }
    }
}
