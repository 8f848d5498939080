/*
 * Adapts a single HttpClient to IHttpClient, with a 2-second timeout that applies to every request
 * sent through it; Dispose releases the client.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Sellevan.Core.Utils;

namespace GlobalCacheConfigurator
{
	public class HttpShortTimeout : IHttpClient, IDisposable
	{
		private readonly HttpClient _client = new HttpClient();

		public HttpShortTimeout()
		{
			_client.Timeout = TimeSpan.FromSeconds(2);
		}

		public Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,
			CancellationToken cancellationToken = default)
		{
			return _client.SendAsync(request, cancellationToken);
		}

		public Task<Stream> GetStreamAsync(string requestUri,
			CancellationToken cancellationToken = default)
		{
			// The token is not passed on in this method or the next, so only the 2-second timeout
			// ends these reads.
			return _client.GetStreamAsync(requestUri);
		}

		public Task<byte[]> GetByteArrayAsync(string requestUri,
			CancellationToken cancellationToken = default)
		{
			return _client.GetByteArrayAsync(requestUri);
		}

		public void Dispose()
		{
			_client?.Dispose();
		}
	}
}
