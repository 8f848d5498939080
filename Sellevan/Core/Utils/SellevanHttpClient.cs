using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Sellevan.Core.Utils
{
    /// <summary>
    /// IHttpClient over one HttpClient shared by every instance.
    /// </summary>
    public class SellevanHttpClient : IHttpClient
    {
        /// <summary>
        /// One HttpClient serves every instance, so all requests share its connection pool and none
        /// is opened per instance.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient();

        /// <summary>
        /// Requests go out as given, with the shared client's default timeout and headers.
        /// </summary>
        public Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken = default)
        {
            return Client.SendAsync(request, cancellationToken);
        }

        public Task<Stream> GetStreamAsync(string requestUri, CancellationToken cancellationToken = default)
        {
            return Client.GetStreamAsync(requestUri, cancellationToken);
        }

        public Task<byte[]> GetByteArrayAsync(string requestUri, CancellationToken cancellationToken = default)
        {
            return Client.GetByteArrayAsync(requestUri, cancellationToken);
        }
    }
}
