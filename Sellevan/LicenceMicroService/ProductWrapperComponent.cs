// PLACEHOLDER (issue 6)
using System.Collections.Generic;
using Sellevan.Core.Utils;
using Sellevan.Crestron.Cws;
using Sellevan.LicencingServer.Client;
using Sellevan.Logging.Abstractions;

namespace Sellevan.LicenceMicroService
{
    public class Component { public string Id { get; set; } public string Name { get; set; } public string InstanceId { get; set; } public string ButtonName { get; set; } public string SummaryInfo { get; set; } public string Url { get; set; } }
    public class ProductWebComponents { public bool DisplayLicence { get; set; } public List<Component> ComponentList { get; } = new List<Component>(); }
    public class ProductWrapperComponent { public ProductWrapperComponent(string instanceId, string componentInstanceId, LicencingServerClient client, CwsController cws, IHttpClient http, ILog log, ProductWebComponents comps, string baseComponentsPath, string baseAssetPath, string driverVersion, bool x) { } }
}
namespace SELLEVAN.ProductsComponent
{
    public class ProductsComponentLoader { public ProductsComponentLoader(Sellevan.Logging.Abstractions.ILog log, string componentsPath, string webPath, Sellevan.FileSystem.Crestron.Core.LocalFileSystemFactory fs, Sellevan.Core.Utils.IHttpClient http, string assetPath, string folder) { } }
}
