/*
 * Empty base type for request payloads; it declares no members.
 */
namespace AzureFunction.Library.DTO.Base
{
    public class RequestDTO
    {
    }
}
