/*
 * Declares the three chime lookups, which ChimeService runs as GET requests and which return DTOs
 * even on non-success statuses.
 */
using AzureFunction.Library.DTO.Room;
using System.Threading.Tasks;

namespace AzureFunction.Library.Service.Abstract
{
    public interface IChimeService
    {
        Task<ChimesResponseDTO> GetAllChimesEndpoint();
        Task<ChimeNameResponseDTO> GetAllChimeNamesEndpoint();
        Task<ChimeDetailResponseDTO> GetChimeByFileNameEndpoint(string containerName, string fileName);
    }
}
