namespace Sellevan.Selvilin.SonosChime.Startup
{
    /// <summary>
    /// What the driver reports about its own build.
    /// </summary>
    public static class DriverManifest
    {
        /// <summary>
        /// The driver assembly's version, for example "1.0.0.0".
        /// </summary>
        public static string DriverVersion
        {
            get { return typeof(DriverManifest).Assembly.GetName().Version.ToString(); }
        }
    }
}
