/*
 * Holds relative paths for the chime endpoints, resolved against the shared client's base address.
 */
namespace AzureFunction.Library.Constant
{
    public class HardwareEndpoints
    {
        public static string GetAllChimesEndpoint => "api/chimes";
        public static string GetAllChimeNamesEndpoint => "api/chimenames";
        /// <summary>
        /// The placeholders {0} and {1} are filled by string.Format with the URL-encoded container
        /// and file names.
        /// </summary>
        public static string GetChimeByFileNameEndpoint => "api/chime?container={0}&name={1}";
    }
}
