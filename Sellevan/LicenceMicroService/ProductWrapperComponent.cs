using System;
using Newtonsoft.Json;
using Sellevan.Core.Utils;
using Sellevan.Crestron.Cws;
using Sellevan.Cws;
using Sellevan.Cws.Interfaces;
using Sellevan.LicencingServer.Client;
using Sellevan.Logging.Abstractions;

namespace Sellevan.LicenceMicroService
{
    /// <summary>
    /// Serves a licensed product's wrapper on the driver's CWS controller:
    /// SELLEVAN.ProductWrapper/{componentInstanceId}/components lists the product's web apps, and
    /// .../licence reports the licence as the licensing client holds it.
    /// </summary>
    public class ProductWrapperComponent
    {
        /// <summary>
        /// Used as the first segment of both route patterns, where its "." matches any character.
        /// </summary>
        private const string ComponentApiName = "SELLEVAN.ProductWrapper";

        private readonly string _instanceId;
        private readonly LicencingServerClient _client;
        private readonly ILog _log;
        private readonly ProductWebComponents _components;
        private readonly string _driverVersion;
        private readonly bool _displayVersion;

        public ProductWrapperComponent(
            string instanceId,
            string componentInstanceId,
            LicencingServerClient client,
            CwsController cwsController,
            IHttpClient httpClient,
            ILog log,
            ProductWebComponents components,
            string baseComponentsPath,
            string baseAssetPath,
            string driverVersion,
            bool displayVersion)
        {
            _instanceId = instanceId;
            _client = client;
            _log = log;
            _components = components;
            _driverVersion = driverVersion;
            _displayVersion = displayVersion;

            // Routes such as "SELLEVAN.ProductWrapper/abc/components". componentInstanceId goes
            // into the pattern unescaped, so any regex characters in it act as pattern.
            var routeBase = ComponentApiName + "/" + componentInstanceId + "/";
            // Registered at construction, on whatever controller is passed in.
            cwsController.RegisterHandler(routeBase + "components", HandleComponents);
            cwsController.RegisterHandler(routeBase + "licence", HandleLicence);

            _log.Event(LogEventLevel.Information, "Product wrapper for " + _instanceId + " at " + routeBase);
        }

        private void HandleComponents(IHttpCwsRequest request, IHttpCwsResponse response)
        {
            // Serialized as {"DisplayLicence": ..., "Components": [...]}. The first member takes
            // its name from the property.
            Respond(response, ApiStatus.Success, new
            {
                _components.DisplayLicence,
                Components = _components.ComponentList
            });
        }

        private void HandleLicence(IHttpCwsRequest request, IHttpCwsResponse response)
        {
            // Read on every request, so it reflects the last licence check. LicenceKey falls back
            // to the given key while nothing is licensed.
            Respond(response, ApiStatus.Success, new
            {
                Licensed = _client.Iset,
                LicenceKey = _client.ActiveLicenceKey,
                Expires = _client.LicenceExpire,
                DriverVersion = _displayVersion ? _driverVersion : null
            });
        }

        /// <summary>
        /// Always 200 and success: both routes give the same answer for any HTTP method.
        /// </summary>
        private static void Respond(IHttpCwsResponse response, ApiStatus status, object data)
        {
            response.SetStatusCode(200);
            response.SetContentType(HttpCwsResources.ContentTypeJson);
            response.SetContent(JsonConvert.SerializeObject(new JsendResponse { Status = status, Data = data }));
        }
    }
}
