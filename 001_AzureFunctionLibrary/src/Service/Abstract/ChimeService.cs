using AzureFunction.Library.Constant;
using AzureFunction.Library.DTO.Room;
using Newtonsoft.Json;
using System.Net.Http;
using System.Threading.Tasks;

namespace AzureFunction.Library.Service.Abstract
{
    /// <summary>
    /// Relative endpoint paths resolve against the shared client's base address.
    /// </summary>
    public class ChimeService : IHardwareService, IChimeService
    {
        public async Task<ChimeNameResponseDTO> GetAllChimeNamesEndpoint()
        {
            string url = HardwareEndpoints.GetAllChimeNamesEndpoint;
            // A non-success status does not throw; the body is still parsed and the status is
            // recorded.
            HttpResponseMessage response = await _client.GetAsync(url);

            var dto = JsonConvert.DeserializeObject<ChimeNameResponseDTO>(await response.Content.ReadAsStringAsync());
            // GetHashCode on the status enum gives its numeric value, for example 200 or 404.
            dto.StatusCode = response.StatusCode.GetHashCode();
            return dto;
        }

        public async Task<ChimesResponseDTO> GetAllChimesEndpoint()
        {
            string url = HardwareEndpoints.GetAllChimesEndpoint;
            HttpResponseMessage response = await _client.GetAsync(url);

            var dto = JsonConvert.DeserializeObject<ChimesResponseDTO>(await response.Content.ReadAsStringAsync());
            dto.StatusCode = response.StatusCode.GetHashCode();
            return dto;
        }        

        public async Task<ChimeDetailResponseDTO> GetChimeByFileNameEndpoint(string containerName, string fileName)
        {
            // Fills the container and name into the query string as given, for example
            // container=a&name=b.wav.
            string url = string.Format(HardwareEndpoints.GetChimeByFileNameEndpoint, containerName, fileName);
            HttpResponseMessage response = await _client.GetAsync(url);

            var dto = JsonConvert.DeserializeObject<ChimeDetailResponseDTO>(await response.Content.ReadAsStringAsync());
            dto.StatusCode = response.StatusCode.GetHashCode();
            return dto;
        }
    }
}
