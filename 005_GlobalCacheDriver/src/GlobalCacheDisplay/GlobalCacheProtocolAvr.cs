using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using Crestron.SimplSharp;
using GlobalCacheConfigurator;
using Sellevan.Core.Data.Sqlite.Mono;
using Sellevan.Core.Utils;
using Sellevan.Crestron.Cws;
using Sellevan.LicencingServer.Client;
using Sellevan.Logging.Abstractions;

namespace SELLEVAN.SelviLinDriver.GlobalCacheDisplay
{
    /// <summary>
    /// Runs the Global Cache configurator for the driver: its web routes on the processor's web server
    /// under the driver's instance, its events in the driver's log, and its plays gated by the licence.
    /// </summary>
    public class GlobalCacheProtocolAvr
    {
        private const string LicenceServerUrl = "https://licence-server.example/licenceapi/";
        private const string ComponentId = "1";

        private GlobalCacheDriver.GlobalCacheDriver _driver;
        private ILog _log;
        private CwsController _cwsController;
        private Entrypoint _configurator;
        private LicencingServerClient _licenceClient;

        public void InitGlobalCacheConfigurator(GlobalCacheDriver.GlobalCacheDriver driver, ILog log)
        {
            // Connect runs again each time the driver loses its connection; the configurator keeps running.
            if (_configurator != null)
            {
                // A later call with a different driver or log is ignored.
                return;
            }

            _driver = driver;
            _log = log;

            var root = Crestron.SimplSharp.CrestronIO.Directory.GetApplicationRootDirectory();
            var sellevanDataPath = Path.Combine(root, "user", "Data", "ThirdParty", "SELLEVAN");
            // Uses adapter 0 only. If Parse throws, _configurator stays null and the next call
            // tries again.
            var ipAddress = IPAddress.Parse(CrestronEthernetHelper.GetEthernetParameter(CrestronEthernetHelper.ETHERNET_PARAMETER_TO_GET.GET_CURRENT_IP_ADDRESS, 0));

            // The instance id becomes the /cws/<instance>/ part of every route.
            _cwsController = new CwsController(driver._instanceId, log.ForContext("Cws"));
            _configurator = new Entrypoint(
                log,
                _cwsController,
                ipAddress,
                new HttpShortTimeout(),
                driver._instanceId,
                ComponentId,
                Path.Combine(root, "html"),
                Path.Combine(root, "html"),
                Path.Combine(sellevanDataPath, "GlobalCacheConfigurator"),
                null);
            // Started only once the Entrypoint holds the controller.
            _cwsController.Start();
            _log.Event(LogEventLevel.Information, "Configurator started at /cws/" + driver._instanceId + "/SELLEVAN.GlobalCacheConfigurator/" + ComponentId + "/");

            // The handlers are attached after Start, so events raised before this point are not
            // logged.
            _configurator.CommandEvent += (sender, e) => _driver.LogToDriver("Command " + e.CommandName + " has " + e.Count + " events");
            _configurator.SetupEvent += (sender, e) => _driver.LogToDriver("Device set up as " + e.Brand + " / " + e.Type + " / " + e.Model);
            _configurator.DeviceEvent += (sender, e) => _driver.LogToDriver("Global Cache unit " + e.CurrentDevice.DeviceInfo.IpAddress + " port " + e.CurrentDevice.Port);
            _configurator.ConnectedEvent += (sender, e) => _driver.LogToDriver("Global Cache unit online: " + e.Online);

            var licenceFolder = Path.Combine(sellevanDataPath, "Licenses");
            // The folder must exist before the SQLite database file is opened inside it.
            Directory.CreateDirectory(licenceFolder);
            _licenceClient = new LicencingServerClient(
                new SellevanHttpClient(),
                LicenceServerUrl,
                log.ForContext("SELLEVAN.Licencing"),
                new SqliteLicenceClientDbFactory(new SqliteInstanceCreator(Path.Combine(licenceFolder, "SELLEVAN_db"))),
                CrestronEthernetHelper.GetEthernetParameter(CrestronEthernetHelper.ETHERNET_PARAMETER_TO_GET.GET_DOMAIN_NAME, 0),
                driver.ProductId,
                null);
            // Subscribed before the check starts, so the first result is not missed.
            _licenceClient.LicensingChanged += OnLicensingChanged;

            // The licence server may be slow or unreachable, so Connect does not wait for the check.
            Task.Run(CheckLicenceAsync);
        }

        private async Task CheckLicenceAsync()
        {
            try
            {
                // Any failure is caught here, since nothing awaits this task. The configurator
                // keeps its earlier licence state until LicensingChanged fires.
                await _licenceClient.CheckLicence();
            }
            catch (Exception e)
            {
                _log.Exception(e, "Licence check failed.");
            }
        }

        /// <summary>
        /// Can run on a thread-pool thread, because the check is started with Task.Run.
        /// </summary>
        private void OnLicensingChanged(object sender, EventArgs e)
        {
            // When Iset is false, the configurator refuses IR plays.
            _configurator.SetLicence(_licenceClient.Iset);
            _driver.UpdateLicenceKeyAttribute(_licenceClient.ActiveLicenceKey);
            _log.Event(LogEventLevel.Information, _licenceClient.Iset ? "Licence is active." : "Licence is not active; IR plays are refused.");
        }
    }
}
