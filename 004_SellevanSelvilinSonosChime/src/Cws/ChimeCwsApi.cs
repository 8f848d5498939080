/*
 * Serves the driver's authorization and version endpoints over CWS and hands the real work to the
 * three delegates passed to the constructor. A GET on the auth route reports the current status
 * from the status delegate. A POST or PATCH parses a JSON body with a Code field, passes the code
 * to the submit delegate and blocks for up to 30 seconds waiting on its result. The disconnect
 * route calls the disconnect delegate and then reports the status again. Every reply goes through
 * Respond, which wraps the data in a JSend-style envelope.
 */
using System;
using Crestron.SimplSharp;
using Sellevan.Cws;
using Sellevan.Cws.Interfaces;
using Sellevan.Crestron.Cws;
using Sellevan.SonosChime.Hardware.Models;
using Newtonsoft.Json;

namespace Sellevan.Selvilin.SonosChime.Cws
{
    /// <summary>
    /// The driver's own REST API, hosted on the shared CWS controller.
    /// 
    /// All routes live under SELLEVAN.SonosChime/2/ so they cannot collide with generic
    /// routes such as /auth.
    /// </summary>
    public class ChimeCwsApi
    {
        private const string LogPrefix = "[SonosChime] ";

        /// <summary>
        /// Called on each GET and after each successful submission or disconnect, so every response
        /// carries the state as it is at that moment.
        /// </summary>
        private readonly Func<AuthStatus> _status;
        /// <summary>
        /// Returns a task; SubmitCode waits on it synchronously rather than awaiting it.
        /// </summary>
        private readonly Func<string, System.Threading.Tasks.Task<ChimeResult>> _submitCode;
        private readonly Action _disconnect;

        /// <summary>
        /// Body of an authorization code submission.
        /// </summary>
        private class AuthCodePayload
        {
            public string Code { get; set; }
        }

        public ChimeCwsApi(
            CwsController controller,
            Func<AuthStatus> status,
            Func<string, System.Threading.Tasks.Task<ChimeResult>> submitCode,
            Action disconnect)
        {
            // The delegates are stored before the routes are registered, so a handler never runs
            // with them unset.
            _status = status;
            _submitCode = submitCode;
            _disconnect = disconnect;

            controller.RegisterHandler("SELLEVAN.SonosChime/2/auth", HandleAuth);
            controller.RegisterHandler("SELLEVAN.SonosChime/2/auth/disconnect", HandleDisconnect);
            controller.RegisterHandler("SELLEVAN.SonosChime/2/version", HandleVersion);

            CrestronConsole.PrintLine(LogPrefix + "Auth API registered at SELLEVAN.SonosChime/2/");
        }

        private void HandleAuth(IHttpCwsRequest request, IHttpCwsResponse response)
        {
            try
            {
                // Upper-casing makes the match case-insensitive, so a request method of "post"
                // still reaches SubmitCode.
                switch (request.HttpMethod.ToUpper())
                {
                    case "GET":
                        Respond(response, 200, ApiStatus.Success, _status());
                        return;
                    case "PATCH":
                    case "POST":
                        SubmitCode(request, response);
                        return;
                    default:
                        Respond(response, 405, ApiStatus.Fail, "Method not allowed.");
                        return;
                }
            }
            catch (Exception ex)
            {
                // GetBaseException unwraps layered exceptions, such as the AggregateException a
                // faulted submission task raises, down to the innermost message.
                CrestronConsole.PrintLine(LogPrefix + "CWS /auth failed: " + ex.GetBaseException().Message);
                Respond(response, 500, ApiStatus.Error, ex.GetBaseException().Message);
            }
        }

        private void SubmitCode(IHttpCwsRequest request, IHttpCwsResponse response)
        {
            var body = request.GetContents();
            // An empty body is rejected with 400 before any JSON parsing is tried.
            if (string.IsNullOrEmpty(body))
            {
                Respond(response, 400, ApiStatus.Fail, "No body.");
                return;
            }

            // Malformed JSON throws here and reaches HandleAuth's catch, which answers 500;
            // Newtonsoft matches "code" to Code without regard to case.
            var payload = JsonConvert.DeserializeObject<AuthCodePayload>(body);
            if (payload == null || string.IsNullOrEmpty(payload.Code))
            {
                Respond(response, 400, ApiStatus.Fail, "No authorization code in the body.");
                return;
            }

            CrestronConsole.PrintLine(LogPrefix + "OAuth code received over CWS.");
            var task = _submitCode(payload.Code);

            // Blocks the request thread for up to 30 s. On timeout the reply is 504, but the
            // submission task keeps running, because Wait does not cancel it.
            if (!task.Wait(TimeSpan.FromSeconds(30)))
            {
                Respond(response, 504, ApiStatus.Fail, "Sonos did not respond in time. Try again.");
                return;
            }

            ChimeResult result = task.Result;
            // On success the reply carries the refreshed status; on failure it carries the
            // result's message with a 400.
            if (result.Success)
                Respond(response, 200, ApiStatus.Success, _status());
            else
                Respond(response, 400, ApiStatus.Fail, result.Message);
        }

        private void HandleDisconnect(IHttpCwsRequest request, IHttpCwsResponse response)
        {
            _disconnect();
            Respond(response, 200, ApiStatus.Success, _status());
        }

        private void HandleVersion(IHttpCwsRequest request, IHttpCwsResponse response)
        {
            // Answers with an object whose single DriverVersion field sits inside data, whatever
            // the HTTP method.
            Respond(response, 200, ApiStatus.Success, new { DriverVersion = DriverVersion() });
        }

        /// <summary>Writes a JSend-shaped JSON response.</summary>
        private static void Respond(IHttpCwsResponse response, int statusCode, ApiStatus status, object data)
        {
            // The HTTP status code is set separately from the JSend status, so an error reply
            // still has a JSON body.
            var body = new JsendResponse { Status = status, Data = data };
            response.SetStatusCode(statusCode);
            response.SetContentType("application/json");
            response.SetContent(JsonConvert.SerializeObject(body));
        }

        /// <summary>The driver version, surfaced for support diagnostics.</summary>
        private static string DriverVersion()
        {
            return Startup.DriverManifest.DriverVersion;
        }
    }
}
