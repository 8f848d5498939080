using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

using Crestron.SimplSharp;

using Sellevan.Selvilin.SonosChime;
using Sellevan.Selvilin.SonosChime.Cws;
using Sellevan.Cws.Interfaces;

using Newtonsoft.Json;

namespace Sellevan.Selvilin.SonosChime.Cws
{
    /// <summary>
    /// Read-only diagnostics for tech support: a snapshot of what the chime is doing and
    /// what it thinks of its licence and its route table. Non-sensitive.
    /// </summary>
    public class DiagApi
    {
        private const string LogPrefix = "[SonosChime] ";

        private readonly Sellevan.Crestron.Cws.CwsController _controller;
        private readonly Func<DiagInfo> _info;

        public DiagApi(Sellevan.Crestron.Cws.CwsController controller, Func<DiagInfo> info)
        {
            _controller = controller;
            _info = info;

            // Uses the same literal prefix as ChimeConfigApi's routeBase, so change both together.
            controller.RegisterHandler("SELLEVAN.SonosChime/2/diag", Handle);

            CrestronConsole.PrintLine(LogPrefix + "Diagnostics at SELLEVAN.SonosChime/2/diag");
        }

        private void Handle(IHttpCwsRequest request, IHttpCwsResponse response)
        {
            // The supplier runs on every request, so each answer is a fresh snapshot.
            var diag = _info();

            // Overwrites whatever _info put in RegisteredRoutes.
            diag.RegisteredRoutes = ReadRegisteredRoutes();

            var body = new Sellevan.Cws.JsendResponse
            {
                Status = Sellevan.Cws.ApiStatus.Success,
                Data = diag
            };

            response.SetStatusCode(200);
            response.SetContentType("application/json");
            response.SetContent(JsonConvert.SerializeObject(body));
        }

        /// <summary>
        /// CwsController keeps its registered routes in a private list with no public
        /// accessor. Reflect over it so this route can report what the handler actually
        /// registered.
        /// </summary>
        /// <remarks>
        /// Diagnostics must never throw - a failure here shows up as a single line in the list.
        /// </remarks>
        private List<string> ReadRegisteredRoutes()
        {
            try
            {
                // The field is looked up by name, so renaming it in CwsController does not break
                // the build. This route then reports the "not found" line.
                var field = typeof(Sellevan.Crestron.Cws.CwsController)
                    .GetField("_routeHandlers", BindingFlags.NonPublic | BindingFlags.Instance);

                if (field == null)
                {
                    return new List<string> { "unavailable: CwsController._routeHandlers not found" };
                }

                // Also taken when the field holds something that is not IEnumerable, not only when
                // it is null.
                if (!(field.GetValue(_controller) is System.Collections.IEnumerable handlers))
                {
                    return new List<string> { "unavailable: route list was null" };
                }

                // Each entry is the handler's Url property if it has one, else its ToString. A
                // throwing getter is caught below and replaces the whole list with one line.
                return handlers.Cast<object>()
                    .Select(handler => new { handler, property = handler.GetType().GetProperty("Url") })
                    .Select(a => a.property == null ? a.handler.ToString() : Convert.ToString(a.property.GetValue(a.handler, null)))
                    .ToList();
            }
            catch (Exception ex)
            {
                // GetBaseException unwraps the TargetInvocationException that reflection puts
                // around a getter's error.
                return new List<string> { "unavailable: " + ex.GetBaseException().Message };
            }
        }
    }
}
