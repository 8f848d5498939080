using System.Collections.Generic;

namespace Sellevan.LicenceMicroService
{
    /// <summary>
    /// The web apps a product offers, and whether its licence is shown beside them.
    /// </summary>
    public class ProductWebComponents
    {
        public bool DisplayLicence { get; set; }

        public List<Component> ComponentList { get; } = new List<Component>();
    }
}
