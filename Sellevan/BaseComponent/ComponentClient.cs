using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Sellevan.Core.Utils;
using Sellevan.Logging.Abstractions;

namespace BaseComponent
{
    /// <summary>
    /// Client of the component server, which offers the latest build of each web component as
    /// &lt;baseUrl&gt;&lt;componentName&gt;.zip.
    /// </summary>
    public class ComponentClient
    {
        private readonly IHttpClient _httpClient;
        private readonly string _baseUrl;
        private readonly ZipCompressedFileExtractor _extractor;
        private readonly ILog _log;

        public ComponentClient(IHttpClient httpClient, string baseUrl, ZipCompressedFileExtractor extractor, ILog log)
        {
            _httpClient = httpClient;
            _baseUrl = baseUrl;
            _extractor = extractor;
            _log = log;
        }

        /// <summary>
        /// The files of the server's latest build of the component; throws when the server does not
        /// answer with one.
        /// </summary>
        public async Task<IDictionary<string, byte[]>> GetLatestComponentAsync(string componentName)
        {
            var response = await _httpClient.SendAsync(new HttpRequestMessage(HttpMethod.Get, _baseUrl + componentName + ".zip"));
            response.EnsureSuccessStatusCode();
            _log.Event(LogEventLevel.Debug, "Downloaded " + componentName + " from the component server");
            return _extractor.Read(await response.Content.ReadAsStreamAsync());
        }
    }
}
