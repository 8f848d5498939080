namespace Sellevan.LicenceMicroService
{
    /// <summary>
    /// One web app tile of a product, as the product wrapper and the programmer's Components list
    /// show it.
    /// </summary>
    public class Component
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string InstanceId { get; set; }

        /// <summary>
        /// The tile's button text; null for the default.
        /// </summary>
        public string ButtonName { get; set; }

        public string SummaryInfo { get; set; }

        public string Url { get; set; }
    }
}
