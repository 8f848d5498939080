using System;
using Crestron.SimplSharp;
using Crestron.SimplSharp.CrestronIO;
using Sellevan.Selvilin.SonosChime.Cws;
using Sellevan.Crestron.Cws;
using Newtonsoft.Json;
using Sellevan.Core.Utils;
using Sellevan.FileSystem.Crestron.Core;
using Sellevan.Logging.Abstractions;
using Sellevan.LicencingServer.Client;
using Sellevan.LicenceMicroService;
using SELLEVAN.ProductsComponent;

namespace Sellevan.Selvilin.SonosChime.Licensing
{
    /// <summary>
    /// Deploys the supplied ProductWrapperComponent to serve the driver's own web app,
    /// together with the chime dashboard component, and registers the component JSON
    /// the programmer's Components list reads.
    /// </summary>
    public class ProductWrapperManager : IDisposable
    {
        /// <summary>
        /// The wrapper tile uses instance "1" and the chime tile uses "2", so their URLs and ids
        /// never coincide.
        /// </summary>
        private const string ComponentInstanceId = "1";
        private readonly Sellevan.Logging.Abstractions.ILog _log;
        private readonly string _productId;

        private bool _deployed;
        private bool _disposed;
        private string _instanceId;
        private CwsController _cwsController;
        private ProductWrapperComponent _productWrapper;
        private readonly object _teardownLock = new object();

        /// <param name="log">Logger; a console logger is used when null.</param>
        /// <param name="productId">The licensed product id.</param>
        /// <param name="instanceId">The driver's CWS instance id.</param>
        /// <param name="cwsController">The CWS controller the wrapper registers its routes on.</param>
        public ProductWrapperManager(ILog log, string productId, string instanceId, CwsController cwsController)
        {
            _log = log ?? new CrestronConsoleLog();
            _productId = productId;
            // instanceId appears in the CWS apiPath of every URL and in the wrapper tile's name.
            _instanceId = instanceId;
            _cwsController = cwsController;
        }

        /// <summary>Where deployment stopped, for the diagnostics line.</summary>
        public string State { get; private set; }

        /// <summary>Full exception chain from a failed deployment, or null.</summary>
        public string LastError { get; private set; }

        /// <summary>URL of the driver's configuration page once deployed; null if not yet deployed.</summary>
        public string ProductAppUrl { get; private set; }

        /// <summary>URL of the chime dashboard page once deployed; null if not yet deployed.</summary>
        public string ChimeAppUrl { get; private set; }

        /// <summary>Builds the URL of this driver's configuration page.</summary>
        public string BuildAppUrl()
        {
            return BuildComponentUrl("SELLEVAN.ProductWrapper", ComponentInstanceId);
        }

        /// <summary>Builds the URL of this driver's chime dashboard.</summary>
        public string BuildChimeAppUrl()
        {
            return BuildComponentUrl(ChimeComponentId, ChimeComponentInstanceId);
        }

        private const string ChimeComponentId = "SELLEVAN.SonosChime";
        private const string ChimeComponentInstanceId = "2";

        private string BuildComponentUrl(string componentId, string componentInstanceId)
        {
            var host = GetIpAddressString();

            // v=<DriverVersion> makes the browser fetch the pages again after a driver update.
            return "http://" + host + CrestronFileHelperClass.BaseWebRoute
                + "Components/" + componentId + "/index.html"
                + "?apiHost=" + host + "&apiPath=cws/" + _instanceId
                + "&componentInstanceID=" + componentInstanceId + "&secure=false"
                + "&v=" + DriverBuild;
        }

        private static string DriverBuild
        {
            // Escaped because it is appended as a query value.
            get { return Uri.EscapeDataString(Sellevan.Selvilin.SonosChime.Startup.DriverManifest.DriverVersion); }
        }

        /// <summary>
        /// Deploys the product wrapper web application, once, on a background task so a slow
        /// deployment does not block the driver start. Without a licensing client nothing is deployed.
        /// </summary>
        public void Deploy(LicencingServerClient client, Action<string> onDeployed = null)
        {
            // Set before the null check, so even a call without a client uses up the single
            // attempt; every later call returns here.
            if (_deployed) return;
            _deployed = true;

            if (client == null)
            {
                State = "not started — no licensing client (driver is unlicensed)";
                CrestronConsole.PrintLine("[SonosChime] Product wrapper NOT deployed: no licensing client.");
                return;
            }

            State = "starting";
            // Deploy returns at once. Progress and failures are reported afterwards through State
            // and LastError.
            System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    DeployCore(client, onDeployed);
                }
                catch (Exception ex)
                {
                    // Last-resort net: nothing may escape a background task.
                    LastError = Describe(ex);
                    // State still holds the last stage reached, giving for example "FAILED before
                    // constructing ProductWrapperComponent (type load?)".
                    State = "FAILED before " + State + " (type load?)";
                    CrestronConsole.PrintLine("[SonosChime] Product wrapper deploy died: " + LastError);
                }
            });
        }

        private void DeployCore(LicencingServerClient client, Action<string> onDeployed)
        {
            try
            {
                var httpClient = new SellevanHttpClient();
                // This assembly version is what the wrapper receives, while the URLs use the
                // manifest version; the two need not match.
                var driverVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();

                CrestronConsole.PrintLine("[SonosChime] Product wrapper deploy starting. runtime="
                    + CrestronEnvironment.RuntimeEnvironment
                    + " platform=" + CrestronEnvironment.DevicePlatform
                    + " instanceId=" + _instanceId
                    + " webPath=" + CrestronFileHelperClass.BaseWebPath);

                // Gated, here and around the wrapper's construction, so a teardown that disposes us
                // mid-deploy stops the deploy before it uses the CWS controller.
                lock (_teardownLock)
                {
                    // If already disposed, the deploy stops here and State stays at "starting".
                    if (_disposed) { CrestronConsole.PrintLine("[SonosChime] Product wrapper deploy aborted — disposed (hot-swap)."); return; }
                    if (_cwsController == null) { CrestronConsole.PrintLine("[SonosChime] Product wrapper deploy aborted — no CWS controller."); return; }

                    CrestronConsole.PrintLine("[SonosChime] Using CWS at " + _cwsController.BaseUrlIp);
                }

                var productWebComponents = new ProductWebComponents();
                productWebComponents.DisplayLicence = true;
                // Assigned before the wrapper exists, so it is already set even if a later step
                // fails.
                ProductAppUrl = BuildAppUrl();

                // This same instance is written to the component JSON later. Its Id and Name
                // identify that file on later starts.
                var component = new Component
                {
                    Id = "SELLEVAN.ProductWrapper",
                    Name = "Sonos Chime " + _instanceId,
                    InstanceId = ComponentInstanceId,
                    ButtonName = null,
                    SummaryInfo = null,
                    Url = ProductAppUrl
                };
                productWebComponents.ComponentList.Add(component);

                // Second product tile: the chime control dashboard.
                ChimeAppUrl = BuildChimeAppUrl();
                productWebComponents.ComponentList.Add(new Component
                {
                    Id = ChimeComponentId,
                    Name = "Sonos Chimes",
                    InstanceId = ChimeComponentInstanceId,
                    ButtonName = "Configure",
                    SummaryInfo = null,
                    Url = ChimeAppUrl
                });

                // Each risky step first records its name in State, so a failure message can say
                // where the deploy stopped.
                State = "constructing ProductWrapperComponent";
                lock (_teardownLock)
                {
                    if (_disposed) { CrestronConsole.PrintLine("[SonosChime] Product wrapper deploy aborted — disposed (hot-swap)."); return; }

                    // Built inside the lock so Dispose cannot null _cwsController between the
                    // check above and this use. Dispose waits until construction returns.
                    _productWrapper = new ProductWrapperComponent(
                        _instanceId,
                        ComponentInstanceId,
                        client,
                        _cwsController,
                        httpClient,
                        _log.ForContext("ProductWrapper"),
                        productWebComponents,
                        CrestronFileHelperClass.BaseComponentsPath,
                        CrestronFileHelperClass.BaseAssetPath,
                        driverVersion,
                        true);
                }

                // From here on _disposed is not checked, so a Dispose after this point does not
                // stop the remaining steps.
                State = "routes registered";
                // A failure here is logged and swallowed; the wrapper stays up.
                TryLoadProductsComponent(httpClient);
                RegisterComponentJson(component);

                // Hand the app URL to the driver once the wrapper is live.
                if (onDeployed != null) onDeployed(ProductAppUrl);

                State = "deployed";
                CrestronConsole.PrintLine("[SonosChime] Product wrapper deploy complete. App URL: " + ProductAppUrl);
            }
            catch (Exception ex)
            {
                // Full chain, not just the outer message.
                LastError = Describe(ex);
                // For example "FAILED at: routes registered" when the failure came after
                // construction.
                State = "FAILED at: " + State;
                CrestronConsole.PrintLine("[SonosChime] Product wrapper deploy failed: " + LastError);
            }
        }

        /// <summary>
        /// Loads ProductsComponentLoader, which serves the products component the programmer's
        /// Components list reads. A failure here is logged and does not stop the deployment.
        /// </summary>
        private void TryLoadProductsComponent(SellevanHttpClient httpClient)
        {
            try
            {
                new ProductsComponentLoader(
                    _log.ForContext("ProductsComponent"),
                    CrestronFileHelperClass.BaseComponentsPath,
                    CrestronFileHelperClass.BaseWebPath,
                    new LocalFileSystemFactory(),
                    httpClient,
                    CrestronFileHelperClass.BaseAssetPath,
                    "Components");
            }
            catch (Exception ex)
            {
                CrestronConsole.PrintLine("[SonosChime] Products component not loaded (expected on an appliance): " + Describe(ex));
            }
        }

        /// <summary>Outer-to-inner exception chain for deploy diagnostics.</summary>
        private static string Describe(Exception exception)
        {
            string result = string.Empty;
            for (Exception e = exception; e != null; e = e.InnerException)
            {
                // Example output: "AggregateException: A  <-- HttpRequestException: B", outermost
                // exception first.
                result += (result.Length == 0 ? string.Empty : "  <-- ") + e.GetType().Name + ": " + e.Message;
            }
            return result;
        }

        /// <summary>
        /// Writes Components/SELLEVAN.ProductsComponent/{n}.json, the descriptor the programmer
        /// tool reads to list the wrapper-hosted web app.
        /// </summary>
        private void RegisterComponentJson(Component pComponent)
        {
            try
            {
                var webPath = Path.Combine(
                    Path.Combine(CrestronFileHelperClass.BaseWebPath, "Components"),
                    "SELLEVAN.ProductsComponent");

                // The folder is never created here; without it no JSON is written.
                if (!Directory.Exists(webPath))
                {
                    CrestronConsole.PrintLine("[SonosChime] Component folder not present; skipping JSON registration: " + webPath);
                    return;
                }

                var nextNumber = GetNextComponentNumber(webPath);
                // 0 means listing the folder failed, so registration is skipped.
                if (nextNumber == 0) return;

                // A restart writes over this driver's own file, so the list keeps one entry for it.
                var filePath = FindComponentJson(webPath, pComponent) ?? Path.Combine(webPath, nextNumber + ".json");
                // Overwrites a matching file if one was found; otherwise creates the next free
                // number.
                System.IO.File.WriteAllText(filePath, JsonConvert.SerializeObject(pComponent, Formatting.Indented));
                CrestronConsole.PrintLine("[SonosChime] Component JSON written: " + filePath);
            }
            catch (Exception ex)
            {
                CrestronConsole.PrintLine("[SonosChime] Component JSON registration error: " + ex.GetBaseException().Message);
            }
        }

        private static int GetNextComponentNumber(string outputDir)
        {
            try
            {
                var jsonFiles = Directory.GetFiles(outputDir, "*.json");

                var numericFilenames = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(
                    System.Linq.Enumerable.Where(
                        System.Linq.Enumerable.Select(jsonFiles, Path.GetFileNameWithoutExtension),
                        IsNumeric),
                    int.Parse));

                // Example: 1.json, 3.json and list.json give 4; a folder with no numeric names
                // gives 1.
                return numericFilenames.Length == 0 ? 1 : System.Linq.Enumerable.Max(numericFilenames) + 1;
            }
            catch
            {
                // Any error while listing or parsing yields 0, the caller's signal to skip.
                return 0;
            }
        }

        /// <summary>The numbered JSON already written for this component (same Id and Name), or null.</summary>
        private static string FindComponentJson(string outputDir, Component pComponent)
        {
            // Unreadable and non-matching files are skipped. The first match in directory listing
            // order wins.
            return System.Linq.Enumerable.FirstOrDefault(Directory.GetFiles(outputDir, "*.json"), file =>
            {
                try
                {
                    var written = JsonConvert.DeserializeObject<Component>(System.IO.File.ReadAllText(file));
                    return IsNumeric(Path.GetFileNameWithoutExtension(file)) && written != null
                        && written.Id == pComponent.Id && written.Name == pComponent.Name;
                }
                catch
                {
                    return false;
                }
            });
        }

        /// <summary>
        /// int.TryParse also accepts a sign and surrounding spaces, so "-1.json" counts as
        /// numbered.
        /// </summary>
        private static bool IsNumeric(string value) { int n; return int.TryParse(value, out n); }

        /// <summary>The processor's LAN adapter IP address, or loopback if it cannot be read.</summary>
        private static string GetIpAddressString()
        {
            try
            {
                // Any failure here, such as a missing LAN adapter, falls through to the loopback
                // below.
                short adapterId = CrestronEthernetHelper.GetAdapterdIdForSpecifiedAdapterType(EthernetAdapterType.EthernetLANAdapter);
                return CrestronEthernetHelper.GetEthernetParameter(
                    CrestronEthernetHelper.ETHERNET_PARAMETER_TO_GET.GET_CURRENT_IP_ADDRESS, adapterId);
            }
            catch
            {
                return "127.0.0.1";
            }
        }

        public void Dispose()
        {
            // Gated against the deploy task so it sees a consistent "disposed" state for the
            // rest of its run.
            lock (_teardownLock)
            {
                // Calling this again has no further effect. The deploy task reads this flag only
                // inside the same lock.
                _disposed = true;
                _cwsController = null;
            }
        }
    }
}
