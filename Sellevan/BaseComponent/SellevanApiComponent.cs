using System;
using System.Text.RegularExpressions;
using Sellevan.Cws.Interfaces;

namespace BaseComponent
{
    /// <summary>
    /// A web component's API: its routes live on the controller below
    /// &lt;ComponentApiName&gt;/&lt;componentId&gt;/, e.g. SELLEVAN.GlobalCacheConfigurator/1/getdevices.
    /// </summary>
    public abstract class SellevanApiComponent
    {
        private static readonly Regex Placeholder = new Regex(@"\{(\w+)\}");

        private readonly string _componentId;
        private readonly ICwsController _cwsController;

        protected SellevanApiComponent(string componentId, string componentApiName, ICwsController cwsController)
        {
            _componentId = componentId;
            ComponentApiName = componentApiName;
            _cwsController = cwsController;
        }

        public string ComponentApiName { get; }

        /// <summary>
        /// The version of the component's assembly.
        /// </summary>
        public string GetVersion()
        {
            return GetType().Assembly.GetName().Version.ToString();
        }

        /// <summary>
        /// A {Name} in the template matches one path segment, read back as match.Groups["Name"].
        /// Routes are tried in the order they were added, and each must match the whole path.
        /// </summary>
        protected void AddComponentRoute(string routeTemplate, Action<IHttpCwsRequest, IHttpCwsResponse> handler)
        {
            var route = Placeholder.Replace(routeTemplate, "(?<$1>[^/]+)");
            _cwsController.RegisterHandler(Regex.Escape(ComponentApiName) + "/" + Regex.Escape(_componentId) + "/" + route, handler);
        }
    }
}
