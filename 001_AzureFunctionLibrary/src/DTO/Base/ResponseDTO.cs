/*
 * Base for the chime responses; ChimeService overwrites StatusCode with the HTTP status after
 * parsing.
 */
namespace AzureFunction.Library.DTO.Base
{
    public class ResponseDTO
    {
        public int StatusCode { get; set; }
        public ErrorMessage ErrorMessage { get; set; }        
    }
}
