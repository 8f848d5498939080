using System;

namespace Sellevan.Cws.Interfaces
{
    public interface ICwsController
    {
        /// <summary>
        /// route is a regular expression matched against the whole path below the controller.
        /// </summary>
        void RegisterHandler(string route, Action<IHttpCwsRequest, IHttpCwsResponse> handler);
    }
}
