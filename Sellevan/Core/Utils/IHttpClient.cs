using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Sellevan.Core.Utils
{
    /// <summary>
    /// ComponentClient depends on this rather than on HttpClient, so any implementation that
    /// answers requests can stand in.
    /// </summary>
    public interface IHttpClient
    {
        Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken = default);

        Task<Stream> GetStreamAsync(string requestUri, CancellationToken cancellationToken = default);

        Task<byte[]> GetByteArrayAsync(string requestUri, CancellationToken cancellationToken = default);
    }
}
