using System.Collections.Generic;

namespace Sellevan.Selvilin.SonosChime.Cws
{
    /// <summary>
    /// What the diag route returns - a point-in-time picture of the chime for tech support.
    /// Non-sensitive.
    /// </summary>
    public class DiagInfo
    {
        /// <summary>
        /// The driver's own version.
        /// </summary>
        public string DriverVersion { get; set; }

        /// <summary>
        /// Identifies this instance of the driver.
        /// </summary>
        public string InstanceId { get; set; }

        /// <summary>
        /// The state of the licence check - never the key itself, never the token.
        /// </summary>
        public string LicenceState { get; set; }

        /// <summary>
        /// What IsLicensed currently reports to the config API.
        /// </summary>
        public bool IsLicensed { get; set; }

        /// <summary>
        /// Why the Product microservice failed to load, or null if it loaded healthy.
        /// </summary>
        public string ProductWrapperState { get; set; }

        /// <summary>
        /// The error message reported by the Product microservice.
        /// </summary>
        public string ProductWrapperError { get; set; }

        /// <summary>
        /// The Product microservice's metadata.
        /// </summary>
        public string ProductMetadata { get; set; }

        /// <summary>
        /// Like the rest of the snapshot, this holds only for the moment it is taken.
        /// </summary>
        public bool SonosAuthorized { get; set; }

        /// <summary>
        /// DiagApi fills this in on every request, overwriting any value the supplier set.
        /// </summary>
        public List<string> RegisteredRoutes { get; set; }
    }
}
