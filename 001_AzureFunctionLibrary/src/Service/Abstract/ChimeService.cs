using AzureFunction.Library.Constant;
using AzureFunction.Library.DTO.Room;
using Newtonsoft.Json;
using System.Net;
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
            // recorded, also when the body is empty.
            HttpResponseMessage response = await GetAsync(url);

            var dto = JsonConvert.DeserializeObject<ChimeNameResponseDTO>(await response.Content.ReadAsStringAsync()) ?? new ChimeNameResponseDTO();
            // GetHashCode on the status enum gives its numeric value, for example 200 or 404.
            dto.StatusCode = response.StatusCode.GetHashCode();
            return dto;
        }

        public async Task<ChimesResponseDTO> GetAllChimesEndpoint()
        {
            string url = HardwareEndpoints.GetAllChimesEndpoint;
            HttpResponseMessage response = await GetAsync(url);

            var dto = JsonConvert.DeserializeObject<ChimesResponseDTO>(await response.Content.ReadAsStringAsync()) ?? new ChimesResponseDTO();
            dto.StatusCode = response.StatusCode.GetHashCode();
            return dto;
        }        

        public async Task<ChimeDetailResponseDTO> GetChimeByFileNameEndpoint(string containerName, string fileName)
        {
            // Fills the container and name into the query string URL-encoded, for example
            // container=a&name=b+c.wav for the name "b c.wav".
            string url = string.Format(HardwareEndpoints.GetChimeByFileNameEndpoint, WebUtility.UrlEncode(containerName), WebUtility.UrlEncode(fileName));
            HttpResponseMessage response = await GetAsync(url);

            var dto = JsonConvert.DeserializeObject<ChimeDetailResponseDTO>(await response.Content.ReadAsStringAsync()) ?? new ChimeDetailResponseDTO();
            dto.StatusCode = response.StatusCode.GetHashCode();
            return dto;
        }
    }
}
