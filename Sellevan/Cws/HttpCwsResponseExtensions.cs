using System;
using Newtonsoft.Json;
using Sellevan.Cws.Interfaces;

namespace Sellevan.Cws
{
    /// <summary>
    /// The common error answers, each a JSend body.
    /// </summary>
    public static class HttpCwsResponseExtensions
    {
        /// <summary>
        /// Answers 405 with a fail body, and the method text is put into the message as given.
        /// </summary>
        public static void UnsupportedMethodError(this IHttpCwsResponse response, string httpMethod)
        {
            Respond(response, 405, ApiStatus.Fail, "Method " + httpMethod + " is not supported on this route.");
        }

        /// <summary>
        /// Answers 500 with an error body that holds only the exception's message.
        /// </summary>
        public static void Error(this IHttpCwsResponse response, Exception exception)
        {
            Respond(response, 500, ApiStatus.Error, exception.Message);
        }

        /// <summary>
        /// Answers 400 with a fail body; detail is appended to the fixed text.
        /// </summary>
        public static void JsonError(this IHttpCwsResponse response, string detail)
        {
            Respond(response, 400, ApiStatus.Fail, "The request could not be read as JSON: " + detail);
        }

        /// <summary>
        /// Sets all three parts, so anything the handler set earlier is overwritten.
        /// </summary>
        private static void Respond(IHttpCwsResponse response, int statusCode, ApiStatus status, object data)
        {
            response.SetStatusCode(statusCode);
            response.SetContentType(HttpCwsResources.ContentTypeJson);
            response.SetContent(JsonConvert.SerializeObject(new JsendResponse { Status = status, Data = data }));
        }
    }
}
