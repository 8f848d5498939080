using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using BaseComponent;
using Sellevan.Cws.Interfaces;
using Sellevan.Core.IO;
using Sellevan.FileSystem.Abstractions;
using Sellevan.FileSystem.Crestron.Core;
using Sellevan.GlobalCache.AuthApiClient;
using Sellevan.Core.Utils;
using Sellevan.GlobalCache.IRDatabase;
using Sellevan.GlobalCache.IRDatabase.ViewModels;
using Sellevan.GlobalCache.RestApi;
using Sellevan.Logging.Abstractions;
using Newtonsoft.Json;
using Code = Sellevan.GlobalCache.IRDatabase.ViewModels.Code;
using Sellevan.Cws;
using GlobalCacheConfigurator.Models;

namespace GlobalCacheConfigurator
{
    /// <summary>
    /// Every handler reads and replaces the same instance fields. Only the file write in
    /// TrySaveConfigToFile is done under a lock, so other updates to _commands or ActiveDevice are
    /// not serialized.
    /// </summary>
    public class Entrypoint : SellevanApiComponent
    {
        /// <summary>
        /// Client for the online IR database. It is built once in the constructor with its own HTTP
        /// client and the log without the version context. Brand, type, model and codeset lookups
        /// all go through it.
        /// </summary>
        private readonly CacheApi _cacheCloud;

        /// <summary>
        /// The codeset currently applied. SetCodeSet or a restore assigns it, and AddEvent, the
        /// PATCH of CrudEvents, the POST of CrudCodeset and GetCodes read it. After SetCodeSet it
        /// always starts with the inserted Delay entry. It is null until one of these assignments
        /// runs.
        /// </summary>
        private IList<Code> _codeSet;

        /// <summary>
        /// Named commands and their IR events. A restore or a PATCH on codeset/commands replaces
        /// the whole object, and each replacement moves the CommandEventListChanged subscription so
        /// that CommandEvent keeps firing.
        /// </summary>
        private DriverCommands _commands;

        /// <summary>
        /// One file per instance. It combines the storage id, the component id and the API name, so
        /// several instances that share a storage directory write separate files.
        /// </summary>
        private readonly string _configFilePath;

        /// <summary>
        /// Make, model and type as taken from the route segments in SetCodeSet or from a restored
        /// file. They are saved as received, and ReplaceSpecialCharacters is applied only when they
        /// go out to the UI or to event subscribers.
        /// </summary>
        private string _currentMake;

        private string _currentModel;

        private string _currentType;

        /// <summary>
        /// Codeset used only by the test page. It is kept apart from _codeSet, so loading a test
        /// codeset does not change the applied one.
        /// </summary>
        private IList<Code> _deviceCodeSetTesting;

        /// <summary>
        /// Assigned only inside LoadWebComponent on the first install in the process. Later
        /// instances skip that block, so for them it stays null.
        /// </summary>
        private LocalFileSystemFactory _fs;

        /// <summary>
        /// A client created in the constructor rather than the injected one. Every device object
        /// built here receives this client.
        /// </summary>
        private readonly IHttpClient _iHttpClient;

        /// <summary>
        /// Address handed to discovery. When it is the all-zero address, GetDeviceHandler answers
        /// with its fixed sample list instead of the discovered devices.
        /// </summary>
        private readonly IPAddress _ipAddressDiscovery;

        private readonly ILog _log;

        private readonly string _assetLoadDir;

        private readonly string _sellevanWebDirectoryPath;

        /// <summary>
        /// Rebuilt by each GET on codeset/tests/{CODE} with a single command named TEST.
        /// PlayTestEvent reads it, so that GET has to come first. Before it, this field is null and
        /// PlayTestEvent ends in its error response.
        /// </summary>
        private DriverCommands _testCodeSet;

        /// <summary>
        /// Custom codeset posted to codeset/upload. BrandHandler lists it as an extra brand under
        /// its BrandLabel, the type and model routes answer for that label, and the code CUSTOM
        /// selects it in SetCodeSet and GetTestCodeSet.
        /// </summary>
        private CodeSetViewModel _uploadedBrand;

        /// <summary>
        /// Gates only PlayEvent and PlayCommand. It stays false until the host calls
        /// SetLicence(true); test playback and the public command methods do not check it.
        /// </summary>
        private bool _licenceActive;
        /// <summary>
        /// Passed through to the IR database codeset calls in GetCodeSet and AddCodeIfExsists.
        /// </summary>
        private readonly bool _sandbox;

        /// <summary>
        /// Static, so it is shared by all instances in the process. LoadWebComponent sets it after
        /// the first attempt, even a failed one, so the web component is unpacked at most once per
        /// process.
        /// </summary>
        private static bool _htmlComponentInstalled_Sellevan_GlobalCacheConfigurator = false;

        /// <summary>
        /// The order of steps matters. Routes are registered first, then the clients are built and
        /// the web component installed, then _commands is created and subscribed. A successful
        /// restore from the config file returns early, so in that case neither the caller's
        /// commands nor the standard commands are added and no initial save is made.
        /// </summary>
        public Entrypoint(
            ILog log,
            ICwsController cwsController,
            IPAddress ipAddress,
            IHttpClient httpclient,
            string uniqueStorageId,
            string componentId,
            string componentLoadDir,
            string assetLoadDir,
            string persistantStorageDirectoryPath,
            List<GcConfiguratorCommands> commmandsFromSolution,
            bool sandbox = false)
            : base(componentId, "SELLEVAN.GlobalCacheConfigurator", cwsController)
        {
            _sandbox = sandbox;
            // Every log line from this instance carries the component version, which helps when
            // several builds run side by side.
            _log = log.ForContext("GlobalCacheConfigurator:"+GetVersion());
            _sellevanWebDirectoryPath = componentLoadDir;
            _assetLoadDir = assetLoadDir;
            // CreateDirectory does nothing if the folder already exists. It has to run before the
            // config file path is used for reading or writing.
            Directory.CreateDirectory(persistantStorageDirectoryPath);

            // For example, a storage id A and a component id B give a file named A_B_ followed by
            // the API name and _Config.json, inside the persistent storage folder.
            _configFilePath= Path.Combine(persistantStorageDirectoryPath, uniqueStorageId+"_"+componentId+"_"+ComponentApiName+"_Config.json");
            _iHttpClient = new SellevanHttpClient();
            _ipAddressDiscovery = ipAddress;
            // Get The Device

            AddComponentRoute("getdevices", GetDeviceHandler);
            // The {portID} placeholder becomes the named group that SetDevicePort reads through
            // request.match.Groups. Each placeholder name in these templates must match the group
            // name its handler asks for.
            AddComponentRoute("currentdevice/port/{portID}", SetDevicePort);
            AddComponentRoute("currentdevice", DeviceHandler);
            AddComponentRoute("newdevice", NewDeviceHandler);

            // Test Device for connectivity
            AddComponentRoute("testconnection",TestConnectionHandler );

            //Backup Restore
            AddComponentRoute("configurator", BackupRestore);
            AddComponentRoute("commands", BackupRestoreCommandsOnly);

            // Generate the Code Files
            AddComponentRoute("brands", BrandHandler);
            AddComponentRoute("type/{BRAND}", TypeHandler);
            AddComponentRoute("model/{BRAND}/{TYPE}", ModelHandler);

            // A PUT with a FunctionEvent body adds one event to the command whose id is in {Id};
            // see AddEvent.
            AddComponentRoute("codeset/commands/{Id}/Add/Event", AddEvent);

            // {Id} and {EventId} here match the capitalised group names that TestEvent and
            // CrudEvents read.
            AddComponentRoute("codeset/commands/{Id}/{EventId}/Test", TestEvent);
            AddComponentRoute("codeset/commands/{Id}/{EventId}",CrudEvents);
            // Operates on the whole event list of one command; see CrudCodeset for the GET, PATCH
            // and POST rules.
            AddComponentRoute("codeset/commands/{Id}", CrudCodeset);

            // Returns the commands as stored in the config file, which can differ from the
            // in-memory list until the next save.
            AddComponentRoute("codeset/commandspersistant", GetCommandsPersistant);
            AddComponentRoute("codeset/commands", GetCommands);

            AddComponentRoute("codeset/getcodes", GetCodes);
            // GET loads a codeset by code into the test command. The play route below then sends
            // one of its events by id with a repeat count.
            AddComponentRoute("codeset/tests/{CODE}", GetTestCodeSet);
            AddComponentRoute("codeset/tests/play/{Id}/{repeats}", PlayTestEvent);

            AddComponentRoute("codeset/upload", UploadCodeSet);
            AddComponentRoute("codeset/sample", SampleCodeSet);

            AddComponentRoute("codeset/save", SaveToPersistantStorage);

            // This route names its second group eventId in lower case, which is what PlayEvent
            // reads. TestEvent's route uses EventId.
            AddComponentRoute("codeset/commandeventplay/{Id}/{eventId}", PlayEvent);
            AddComponentRoute("codeset/commandplay/{Id}", PlayCommand);

            // A POST here applies a codeset. The code segment selects the source (CUSTOM, an
            // embedded set, or the online database), and the make, type and model segments become
            // the current device labels.
            AddComponentRoute("codeset/{CODE}/{MAKE}/{TYPE}/{MODEL}", SetCodeSet);

            //cache cloud is used to interact with the GC Ir payload Recieval
            _cacheCloud = new CacheApi(new SellevanHttpClient(), log);

            // Supplies the API key that GetCodeSet and GetTestCodeSetInduvidual need. It uses the
            // injected HTTP client.
            auth = new ApiClient(httpclient);

            // Runs before any command setup. The static flag inside makes repeated constructions
            // skip the unpacking.
            LoadWebComponent(httpclient);

            // Add in the commands here
            if (_commands == null)
            {
                // The null check always passes here, since a field initializer does not set
                // _commands.
                _commands = new DriverCommands(_log);
                // Forwards changes in the command list to this class's CommandEvent. Every later
                // replacement of _commands unsubscribes this handler from the old object and
                // subscribes it to the new one.
                _commands.CommandEventListChanged += CommandsOnCommandEventListChanged;
            }

            // A successful restore rebuilds the device, the codesets and the commands from the
            // file. After it the caller's list is ignored for this run.
            if (TryRestoreFromPersistantStorage())
            {
                _log.Event(LogEventLevel.Information, $@"Installation Complete from persistant Storage ");
                _log.Event(LogEventLevel.Information, $"In Total {_commands.CommandList.Count} Commands");
                return;
            }

            // Add Callers Set of Commands
            if (commmandsFromSolution != null)
            {
                // Each entry is added inside its own try, so one failing entry is logged and the
                // remaining entries are still added.
                foreach (var x in commmandsFromSolution)
                {
                    try
                    {
                        _commands.AddCommand(x.Name,x.Alias);
                    }
                    catch (Exception e)
                    {
                        log.Exception(e,"Error adding a command.");
                    }
                }

                
            }

            // The count is taken before the defaults are added, so the log below can report them
            // as the difference. For example, 5 commands from the caller and 17 in total log as 12
            // default commands.
            var callerCommandCount = _commands.CommandList.Count;
            _log.Event(LogEventLevel.Debug, $"Added {callerCommandCount} Commands From Calling Application ");


            // Then go ahead and add standard com managment options as well

            var commandList = GetCommandsFromResource("GlobalCacheConfigurator.Commands.standardcommands.json",Assembly.GetExecutingAssembly());
            // Null when the embedded resource is missing; in that case only the caller's commands
            // remain.
            if (commandList != null)
            {
                foreach (var x in commandList)
                {
                    try
                    {
                        _commands.AddCommand(x.Name,x.Alias);
                    }
                    catch (Exception e)
                    {
                        log.Exception(e, "Error adding a command.");
                    }
                }
            }

            var totalCommandCount = _commands.CommandList.Count;
            _log.Event(LogEventLevel.Debug, $"Added {totalCommandCount - callerCommandCount} Default Commands for SetChannel");
            _log.Event(LogEventLevel.Debug, $"In Total {totalCommandCount} Commands");

            // Writes the first config file, so the next start takes the restore path.
            // TrySaveConfigToFile rethrows, so a failed write makes the constructor throw.
            TrySaveConfigToFile();

        }





        /// <summary>
        /// Reads an embedded JSON array of command names and aliases. It returns null only when the
        /// resource does not exist; a JSON error is not caught here and reaches the constructor.
        /// </summary>
        private List<GcConfiguratorCommands> GetCommandsFromResource(string resourceName, Assembly assembly)
        {

            using (var stream = assembly.GetManifestResourceStream(resourceName))
            {
                if (stream != null)
                {
                    using (var reader = new StreamReader(stream))
                    {
                        return JsonConvert.DeserializeObject<List<GcConfiguratorCommands>>(reader.ReadToEnd());
                    }
                }
                else
                {
                    _log.Event(LogEventLevel.Error,"Standard Commands Embedded resource not found.");
                    return null;
                }
            }
        }

        /// <summary>
        /// Labels are unescaped before they are sent, so subscribers see, for example, a slash
        /// rather than its escape token.
        /// </summary>
        protected virtual void OnSetupEvent()
        {
            SetupEvent?.Invoke(this, new ConfiguratorEventArgs()
            {
                Brand = ReplaceSpecialCharacters(_currentMake),
                Type = ReplaceSpecialCharacters(_currentType),
                Model = ReplaceSpecialCharacters(_currentModel)
            });
        }

        /// <summary>
        /// Replays the current state to subscribers in this order: setup labels, connection state,
        /// device details, then the command event states. The device and connection events fire
        /// only when a device with device info is active.
        /// </summary>
        public void GetInfo()
        {
            OnSetupEvent();
            if (ActiveDevice != null && ActiveDevice.DeviceInfo != null)
            {
                OnConnectionStateChange(ActiveDevice.IsOnline);
                OnDeviceEvent();
            }
            
            _commands.NotifyEventStates();
        }

        /// <summary>
        /// Escape tokens used by EscapeSpecialCharacters and reversed by ReplaceSpecialCharacters.
        /// For example, an ampersand is written as xampx and a plus sign as xaddx.
        /// </summary>
        private static Dictionary<string, string> specialChars = new Dictionary<string, string>
        {
            { "&", "xampx" },
            { "/", "xfslx" },
            { ">", "xgtx" },
            { "<", "xltx" },
            {":","xgtx" },
            {"?","xgtx" },
            {"%","xgtx" },
            {"+","xaddx" }
        };






        /// <summary>
        /// Static, so the check and set of the install flag are atomic across all instances in the
        /// process.
        /// </summary>
        private static object _lock = new object();

        /// <summary>
        /// Reports the version of the assembly that holds the device API.
        /// </summary>
        public string GetiTachVersion()
        {
            return typeof(ITachApi).Assembly.GetName().Version.ToString();
        }

        public string GetComponentVersion()
        {
            return GetVersion();
        }

        /// <summary>
        /// Reports the version of the assembly that holds the IR database client.
        /// </summary>
        public string GetiRDBVersion()
        {
            return typeof(CacheApi).Assembly.GetName().Version.ToString();
        }




        /// <summary>
        /// Unpacks the embedded web UI and its assets into the component and asset folders, at most
        /// once per process. Errors are logged at Debug level and do not stop construction.
        /// </summary>
        private void LoadWebComponent(IHttpClient httpClient)
        {
            lock (_lock)
            {
                if (_htmlComponentInstalled_Sellevan_GlobalCacheConfigurator == false)
                {
                    try
                    {
                        _log.Event(LogEventLevel.Debug, "Installing uploader Component ");
                        // Embedded resource prefix under which the web component is bundled.
                        var webComponentPath = @"GlobalCacheConfigurator.WebComponent";
                        var webComponentDirectoryPath = Path.Combine(_sellevanWebDirectoryPath, "Components", "SELLEVAN.GlobalCacheConfigurator");
                        
                        
                        var assetComponentDirectoryPath = Path.Combine(_assetLoadDir, "assets", "SELLEVAN.GlobalCacheConfigurator");
                        _log.Event(LogEventLevel.Debug, "WebComponent Dirs "+webComponentDirectoryPath);
                        _log.Event(LogEventLevel.Debug, "Assets   Dirs "+assetComponentDirectoryPath);
                        
                        // Both folders are created before the version checker writes into them.
                        Directory.CreateDirectory(webComponentDirectoryPath);
                        Directory.CreateDirectory(assetComponentDirectoryPath);


                        var executingAssembly = Assembly.GetExecutingAssembly();

                        _fs = new LocalFileSystemFactory();
                        var asyncFS = _fs.CreateAsyncFileSystem();
                        // The loader reads the bundled files from this assembly. The client can
                        // fetch the component over HTTP, and the extractor unzips into the async
                        // file system.
                        var loader = new ManifestResourceLoader(executingAssembly);
                        var extractor = new ZipCompressedFileExtractor(new ZipFileReader(), asyncFS, _log);
                        var client = new ComponentClient(httpClient, "https://components.example/webcomponents/",extractor,_log);
                        // Hands the resource name, both target folders, the loader, the client and
                        // the extractor to the version checker. The checker decides whether the
                        // bundled or the downloaded component ends up in the folders.
                        ComponentVersionChecker.CheckAndUpdateVersionAsync(webComponentPath,webComponentDirectoryPath, assetComponentDirectoryPath,"SELLEVAN.GlobalCacheConfigurator",loader,client,asyncFS,extractor,_log);
                    }
                    catch (Exception e)
                    {
                        // Only the message is logged, at Debug level, so install failures are easy
                        // to miss in normal logs.
                        _log.Event(LogEventLevel.Debug, "Error Unpacking Component "+e.Message);
                    }

                    // Set after the try, so a failed install is not retried by later instances.
                    _htmlComponentInstalled_Sellevan_GlobalCacheConfigurator = true;
                }
            }
        }

       

        /// <summary>
        /// Stored only; the next PlayEvent or PlayCommand call checks it.
        /// </summary>
        public void SetLicence(bool active)
        {
            _licenceActive = active;
        }

        /// <summary>
        /// Used only to obtain the API key for online codeset calls.
        /// </summary>
        ApiClient auth;
        /// <summary>
        /// Restore from Config file on Run
        /// </summary>
        private bool TryRestoreFromPersistantStorage()
        {
            
            // Reads the config file and runs a full RestoreFromBackup, which includes rebuilding
            // the device. It returns true only when that restore reports success. Every exception,
            // including those rethrown by RestoreFromBackup, is logged and turned into false. The
            // FileNotFoundException case covers a file removed between the existence check and the
            // read.
            if (File.Exists(_configFilePath))
            {
                try
                {
                    var getconfig = File.ReadAllText(_configFilePath);
                    var configfromfile = JsonConvert.DeserializeObject<ConfiguratorViewModel>(getconfig);
                    // updateDevice defaults to true here, so the saved device info replaces any
                    // device.
                    var (restored, message) = RestoreFromBackup(configfromfile);
                    if (restored)
                    {
                        _log.Event(LogEventLevel.Debug, "Successfully Restored From Persistant Storage");
                        return true;
                    }

                    _log.Event(LogEventLevel.Debug, " Restore failed ");
                    _log.Event(LogEventLevel.Debug, " " + message + " ");
             
                    return false;

                    

                }
                catch (FileNotFoundException )
                {

                    _log.Event(LogEventLevel.Debug, " Restore failed ");
                    _log.Event(LogEventLevel.Debug, "File not found: " + _configFilePath);

                }
                catch (JsonException e)
                {

                    _log.Event(LogEventLevel.Debug, " Restore failed ");
                    _log.Event(LogEventLevel.Debug, "Error deserializing config JSON: " + e.Message);
                }
                catch (Exception e)
                {

                    _log.Event(LogEventLevel.Debug, " Restore failed ");
                    _log.Exception(e,"An error occurred: " + e.Message);
                }

            }
            else
            {
                _log.Event(LogEventLevel.Debug, " No Config File Found ");
            }
            return false;
        }

        /// <summary>
        /// Read the commands from the Config file
        /// </summary>
        private DriverCommands TryRestoreCommandFromPersistantStorage()
        {
            // Returns only the Commands part of the saved file. The returned object is new and
            // separate from _commands and is not subscribed to anything. A missing, unreadable or
            // null-content file gives null; a null-content file throws inside the try and is
            // caught by the last handler.
            if (File.Exists(_configFilePath))
            {
                try
                {
                    var getconfig = File.ReadAllText(_configFilePath);
                    var configfromfile = JsonConvert.DeserializeObject<ConfiguratorViewModel>(getconfig);
                    return configfromfile.Commands;
                   

                }
                catch (FileNotFoundException )
                {

                    _log.Event(LogEventLevel.Debug, " Restore failed ");
                    _log.Event(LogEventLevel.Debug, "File not found: " + _configFilePath);

                }
                catch (JsonException e)
                {

                    _log.Event(LogEventLevel.Debug, " Restore failed ");
                    _log.Event(LogEventLevel.Debug, "Error deserializing config JSON: " + e.Message);
                }
                catch (Exception e)
                {

                    _log.Event(LogEventLevel.Debug, " Restore failed ");
                    _log.Exception(e,"An error occurred: " + e.Message);

                }

            }
            return null;
        }

        /// <summary>
        /// Save to a config File on Component restart the configurator will try to restore from this file
        /// </summary>
        private void TrySaveConfigToFile()
        {
            try
            {
                // Builds the same snapshot that the GET of BackupRestore returns. When no device
                // is active the device section is null, and a later restore then keeps whatever
                // device exists at that time.
                var config = new ConfiguratorViewModel
                {
                    ActiveDeviceInfo = ActiveDevice != null
                        ? new GlobalCacheDeviceInfoViewModel(ActiveDevice, _currentMake, _currentType, _currentModel)
                        : null,
                    Commands = _commands,
                    CustomCodeset = _uploadedBrand,
                    Codeset = _codeSet
                };

                // Serialize the config to JSON
                string json = JsonConvert.SerializeObject(config, Formatting.Indented);


                // FileLock is static, so writes from all instances in the process are serialized,
                // even though each instance has its own file.
                lock (FileLock)
                {
                    // Write the JSON to the config file
                    File.WriteAllText(_configFilePath, json);
                    _log.Event(LogEventLevel.Debug, "Config file saved successfully.");
                    _log.Event(LogEventLevel.Debug, _configFilePath ?? "");

                }
            }
            catch (Exception e)
            {
                _log.Exception(e, "An error occurred: " + e.Message);
                // Rethrows after logging. The constructor, SetCodeSet and the save and restore
                // handlers therefore see the failure: the handlers report it in their responses,
                // while the constructor and SetCodeSet let it propagate.
                throw;
            }
        }

        /// <summary>
        /// Sends one event of the test command built by GetTestCodeSet, with the repeat count from
        /// the route. It does not check the licence. The repeat count is written into the stored
        /// test event, so it stays in effect for later plays of that event until GetTestCodeSet
        /// rebuilds the test command.
        /// </summary>
        private void PlayTestEvent(IHttpCwsRequest request, IHttpCwsResponse response)
        {
            try
            {
                if (request.HttpMethod == HttpCwsResources.POST)
                {
                    var repeats  = request.match.Groups["repeats"].Value;
                    var eventId = request.match.Groups["Id"].Value;
                    _log.Event(LogEventLevel.Verbose, "Play Test Event "+repeats+" "+eventId);
                    // TEST is the only command that GetTestCodeSet puts in the test command set.
                    var testCommand = _testCodeSet.CommandList.FirstOrDefault(x => x.Name == "TEST");
                    // Starts as an empty event, so the final message can still be built when no
                    // TEST command exists. In that case nothing is sent, and the function name in
                    // the message is empty.
                    var selectedEvent = new FunctionEvent();
                    if (testCommand != null)
                    {
                        _log.Event(LogEventLevel.Verbose, "Command Found Searching for ID");
                        selectedEvent = testCommand.Events.FirstOrDefault(x => x.Id == eventId);

                        if (selectedEvent != null)
                        {
                            // For example, a repeats segment of 3 becomes 3. A non-numeric or
                            // out-of-range segment throws here and leads to the 500 response
                            // below.
                            selectedEvent.Repeat = Convert.ToInt16(repeats);
                            if (ActiveDevice == null)
                            {
                                response.SetStatusCode(200);
                                response.SetContentType(HttpCwsResources.ContentTypeJson);
                                response.SetContent(JsonConvert.SerializeObject(new JsendResponse
                                {
                                    Status = ApiStatus.Success,
                                    Data = $" Device is not Set "
                                }, Formatting.Indented));
                                return;
                            }
                            // Blocks the request until the device call finishes.
                            ActiveDevice.SendCommand(selectedEvent).Wait();
                        }
                        else
                        {

                            response.SetStatusCode(200);
                            response.SetContentType(HttpCwsResources.ContentTypeJson);
                            response.SetContent(JsonConvert.SerializeObject(new JsendResponse
                            {
                                Status = ApiStatus.Success,
                                Data = $" Event Not found "
                            }, Formatting.Indented));
                            return;
                        }

                    }
                    response.SetStatusCode(200);
                    response.SetContentType(HttpCwsResources.ContentTypeJson);
                    response.SetContent(JsonConvert.SerializeObject(new JsendResponse
                    {
                        Status = ApiStatus.Ok,
                        Data = $"Sent IR for Single Event {selectedEvent?.IrFunction} Repeats: {repeats}"
                    }, Formatting.Indented));
                }
                else
                {
                    response.UnsupportedMethodError(request.HttpMethod);
                }

            }
            catch (Exception e)
            {
                // Any failure here, such as a null _testCodeSet or a bad repeat value, gives
                // status 500 with the exception message in the body.
                response.SetStatusCode(500);
                response.SetContentType(HttpCwsResources.ContentTypeJson);
                response.SetContent(JsonConvert.SerializeObject(new JsendResponse
                {
                    Status = ApiStatus.Success,
                    Data = $"Error Playing Test {e.Message}"
                }, Formatting.Indented));
            }
        }



        /// <summary>
        /// Sends a single event of a stored command. The licence is checked only for POST. When the
        /// command id is unknown nothing is sent, yet the response still says the event was sent.
        /// </summary>
        private void PlayEvent(IHttpCwsRequest request, IHttpCwsResponse response)
        {
            try
            {
                if (request.HttpMethod == HttpCwsResources.POST)
                {
                    if (!_licenceActive)
                    {
                        response.SetStatusCode(200);
                        response.SetContentType(HttpCwsResources.ContentTypeJson);
                        response.SetContent(JsonConvert.SerializeObject(new JsendResponse
                        {
                            Status = ApiStatus.Success,
                            Data = $"Licence is not active No Code Sent."
                        }, Formatting.Indented));
                        return;
                    }
                    var eventId = request.match.Groups["eventId"].Value;
                    var commandId = request.match.Groups["Id"].Value;
                    var command = _commands.CommandList.FirstOrDefault(x => x.Id == commandId);
                    if (command != null)
                    {
                        var commandEvent = command.Events.FirstOrDefault(x => x.Id == eventId);
                        // The event may be null if the event id is not found, and it is passed on
                        // as is. With no active device this line throws, and the catch answers
                        // with 500.
                        ActiveDevice.SendCommand(commandEvent).Wait();
                    }

                    response.SetStatusCode(200);
                    response.SetContentType(HttpCwsResources.ContentTypeJson);
                    response.SetContent(JsonConvert.SerializeObject(new JsendResponse
                    {
                        Status = ApiStatus.Ok,
                        Data = "Sent IR for Single Event"
                    }, Formatting.Indented));
                }
                else
                {
                    response.UnsupportedMethodError(request.HttpMethod);
                }

            }
            catch (Exception e)
            {
                response.SetStatusCode(500);
                response.SetContentType(HttpCwsResources.ContentTypeJson);
                response.SetContent(JsonConvert.SerializeObject(new JsendResponse
                {
                    Status = ApiStatus.Success,
                    Data = $"Error Playing Event {e.Message}"
                }, Formatting.Indented));
            }
        }


        /// <summary>
        /// Runs every event of one stored command on the active device. Unlike the other play
        /// handlers it does not check the HTTP method, so any method on this route plays the
        /// command.
        /// </summary>
        private void PlayCommand(IHttpCwsRequest request, IHttpCwsResponse response)
        {
            try
            {
                if (!_licenceActive)
                {
                    response.SetStatusCode(200);
                    response.SetContentType(HttpCwsResources.ContentTypeJson);
                    response.SetContent(JsonConvert.SerializeObject(new JsendResponse
                    {
                        Status = ApiStatus.Success,
                        Data = $"Licence is not active No Codes Sent."
                    }, Formatting.Indented));
                    return;
                }
                var commandId = request.match.Groups["Id"].Value;
                var command = _commands.CommandList.FirstOrDefault(x => x.Id == commandId);
                if (command != null)
                {
                    if (this.ActiveDevice != null)
                    {
                        // All of the command's events are run by the command object itself against
                        // the device passed in.
                        command.Run(ActiveDevice);
                        response.SetStatusCode(200);
                        response.SetContentType(HttpCwsResources.ContentTypeJson);
                        response.SetContent(JsonConvert.SerializeObject(new JsendResponse
                        {
                            Status = ApiStatus.Ok,
                            Data = $"Sent IR for Complete Command"
                        }, Formatting.Indented));
                    }
                    else
                    {
                        response.SetStatusCode(200);
                        response.SetContentType(HttpCwsResources.ContentTypeJson);
                        response.SetContent(JsonConvert.SerializeObject(new JsendResponse
                        {
                            Status = ApiStatus.Success,
                            Data = $"Device is not set"
                        }, Formatting.Indented));
                    }
                }
                else
                {
                    response.SetStatusCode(200);
                    response.SetContentType(HttpCwsResources.ContentTypeJson);
                    response.SetContent(JsonConvert.SerializeObject(new JsendResponse
                    {
                        Status = ApiStatus.Success,
                        Data = $"Command not found"
                    }, Formatting.Indented));
                }


            }
            catch (Exception e)
            {
                response.SetStatusCode(500);
                response.SetContentType(HttpCwsResources.ContentTypeJson);
                response.SetContent(JsonConvert.SerializeObject(new JsendResponse
                {
                    Status = ApiStatus.Ok,
                    Data = $"Error Playing Command Events {e.Message}"
                }, Formatting.Indented));
            }
        }

        /// <summary>
        /// Writes the current snapshot to the config file on request. The status is set to 200
        /// before the save, so a failed save also returns 200, with the failure text in the body.
        /// </summary>
        private void SaveToPersistantStorage(IHttpCwsRequest request, IHttpCwsResponse response)
        {
            try
            {
                if (request.HttpMethod == HttpCwsResources.POST)
                {
                    response.SetStatusCode(200);
                    response.SetContentType(HttpCwsResources.ContentTypeJson);
                    try
                    {
                        TrySaveConfigToFile();

                        response.SetContent(JsonConvert.SerializeObject(new JsendResponse
                        {
                            Status = ApiStatus.Ok,
                            Data = $"Success Saved to persistent Storage"
                        }, Formatting.Indented));
                    }
                    catch (Exception e)
                    {
                        response.SetContent(JsonConvert.SerializeObject(new JsendResponse
                        {
                            Status = ApiStatus.Success,
                            Data = $"Save to Storage Failed {e.Message}"
                        }, Formatting.Indented));
                    }
                }
                else
                {
                    response.UnsupportedMethodError(request.HttpMethod);
                }

               
            }
            catch (Exception e)
            {
                response.Error(e);
            }
        }










        /// <summary>
        /// GET returns the current configuration snapshot. POST takes a full snapshot, restores the
        /// device, the codesets and the commands from it, and then saves it to the config file.
        /// </summary>
        private void BackupRestore(IHttpCwsRequest request, IHttpCwsResponse response)
        {
            try
            {
                _log.Event(LogEventLevel.Verbose, "Restore From Backup / Config Handler");
                switch (request.HttpMethod)
                {
                    case HttpCwsResources.GET:
                        response.SetStatusCode(200);
                        response.SetContentType(HttpCwsResources.ContentTypeJson);

                        var config = new ConfiguratorViewModel
                        {
                            ActiveDeviceInfo = ActiveDevice != null
                                ? new GlobalCacheDeviceInfoViewModel(ActiveDevice, _currentMake, _currentType, _currentModel)
                                : null,
                            Commands = _commands, CustomCodeset = _uploadedBrand, Codeset = _codeSet
                        };

                        response.SetContent(JsonConvert.SerializeObject(new JsendResponse
                        {
                            Status = ApiStatus.Ok,
                            Data = config
                        }, Formatting.Indented));
                        break;

                    case HttpCwsResources.POST:
                        _log.Event(LogEventLevel.Verbose, "Restore From Backup Handler POST");

                        var contents = request.GetContents();
                        ConfiguratorViewModel contentData;
                        try
                        {
                            // Malformed JSON raises a reader exception, which is not a
                            // serialization exception, so it lands in the general catch below with
                            // status 500. An empty body deserializes to null and then fails inside
                            // RestoreFromBackup.
                            contentData = JsonConvert.DeserializeObject<ConfiguratorViewModel>(contents);
                        }
                        catch (JsonSerializationException)
                        {
                            response.SetStatusCode(200);
                            response.SetContentType(HttpCwsResources.ContentTypeJson);
                            response.SetContent(JsonConvert.SerializeObject(new JsendResponse
                            {
                                Status = ApiStatus.Success,
                                Data = "Restore File no in the correct format"
                            }, Formatting.Indented));
                            return;
                        }
                        catch (Exception e)
                        {
                            response.SetStatusCode(500);
                            response.SetContentType(HttpCwsResources.ContentTypeJson);
                            response.SetContent(JsonConvert.SerializeObject(new JsendResponse
                            {
                                Status = ApiStatus.Success,
                                Data = $"Unknown Error {e}"
                            }, Formatting.Indented));
                            return;
                        }
                            
                        response.SetStatusCode(200);
                        response.SetContentType(HttpCwsResources.ContentTypeJson);
                        _log.Event(LogEventLevel.Verbose, "Restore From Backup Handler");
                        try
                        {
                            var (restored, message) = RestoreFromBackup(contentData);
                            // The save runs whether or not the restore succeeded, so a partial
                            // restore, such as new codesets without commands, is also written to
                            // the file.
                            TrySaveConfigToFile();
                            if (restored)
                            {

                                response.SetContent(JsonConvert.SerializeObject(new JsendResponse
                                {
                                    Status = ApiStatus.Ok,
                                    Data = contentData
                                }, Formatting.Indented));
                            }
                            else
                            {
                                response.SetContent(JsonConvert.SerializeObject(new JsendResponse
                                {
                                    Status = ApiStatus.Success,
                                    Data = "Restore Failed : "+message
                                }, Formatting.Indented));
                            }
                            break;
                        }
                        catch (Exception e)
                        {
                            _log.Event(LogEventLevel.Verbose, "Restore From Backup Handler Failed");
                            response.SetContent(JsonConvert.SerializeObject(new JsendResponse
                            {
                                Status = ApiStatus.Success,
                                Data = "Restore Failed " + e.Message
                            }, Formatting.Indented));

                        }

                        break;


                    default:
                        response.UnsupportedMethodError(request.HttpMethod);
                        break;
                }
            }
            catch (Exception e)
            {
                response.Error(e);
            }
        }


        /// <summary>
        /// Same as BackupRestore, except that the restore passes updateDevice false. The active
        /// device and the current make, type and model are left as they are, while the codesets and
        /// commands still come from the posted snapshot.
        /// </summary>
        private void BackupRestoreCommandsOnly(IHttpCwsRequest request, IHttpCwsResponse response)
        {
            try
            {
                _log.Event(LogEventLevel.Verbose, "Restore / Config Handler");
                switch (request.HttpMethod)
                {
                    case HttpCwsResources.GET:
                        response.SetStatusCode(200);
                        response.SetContentType(HttpCwsResources.ContentTypeJson);

                        var config = new ConfiguratorViewModel
                        {
                            ActiveDeviceInfo = ActiveDevice != null
                                ? new GlobalCacheDeviceInfoViewModel(ActiveDevice, _currentMake, _currentType, _currentModel)
                                : null,
                            Commands = _commands, CustomCodeset = _uploadedBrand, Codeset = _codeSet
                        };

                        response.SetContent(JsonConvert.SerializeObject(new JsendResponse
                        {
                            Status = ApiStatus.Ok,
                            Data = config
                        }, Formatting.Indented));
                        break;

                    case HttpCwsResources.POST:
                        _log.Event(LogEventLevel.Verbose, "Restore From Backup Handler POST");

                        var contents = request.GetContents();
                        ConfiguratorViewModel contentData;
                        try
                        {
                            contentData = JsonConvert.DeserializeObject<ConfiguratorViewModel>(contents);
                        }
                        catch (JsonSerializationException)
                        {
                            response.SetStatusCode(200);
                            response.SetContentType(HttpCwsResources.ContentTypeJson);
                            response.SetContent(JsonConvert.SerializeObject(new JsendResponse
                            {
                                Status = ApiStatus.Success,
                                Data = "Restore File not in the correct format"
                            }, Formatting.Indented));
                            return;
                        }
                        catch (Exception e)
                        {
                            response.SetStatusCode(500);
                            response.SetContentType(HttpCwsResources.ContentTypeJson);
                            response.SetContent(JsonConvert.SerializeObject(new JsendResponse
                            {
                                Status = ApiStatus.Success,
                                Data = $"Unknown Error {e}"
                            }, Formatting.Indented));
                            return;
                        }

                        response.SetStatusCode(200);
                        response.SetContentType(HttpCwsResources.ContentTypeJson);
                        _log.Event(LogEventLevel.Verbose, "Restore From Backup Handler");
                        try
                        {

                            // With updateDevice false, the device section of the body is ignored
                            // entirely, even when it is present.
                            var (restored, message) = RestoreFromBackup(contentData, false );
                            TrySaveConfigToFile();
                            if (restored)
                            {
                                response.SetContent(JsonConvert.SerializeObject(new JsendResponse
                                {
                                    Status = ApiStatus.Ok,
                                    Data = contentData
                                }, Formatting.Indented));
                            }
                            else
                            {
                                response.SetContent(JsonConvert.SerializeObject(new JsendResponse
                                {
                                    Status = ApiStatus.Success,
                                    Data = "Restore Failed : " + message
                                }, Formatting.Indented));
                            }
                            break;
                        }
                        catch (Exception e)
                        {
                            _log.Event(LogEventLevel.Verbose, "Restore From Backup Handler Failed");
                            response.SetContent(JsonConvert.SerializeObject(new JsendResponse
                            {
                                Status = ApiStatus.Success,
                                Data = "Restore Failed " + e.Message
                            }, Formatting.Indented));

                        }

                        break;


                    default:
                        response.UnsupportedMethodError(request.HttpMethod);
                        break;
                }
            }
            catch (Exception e)
            {
                response.Error(e);
            }
        }

        /// <summary>
        /// Applies a snapshot in a fixed order: optionally the device, then the custom codeset, the
        /// applied codeset and the commands, then the command event states are announced and the
        /// command ids regenerated. A missing device info section or a missing command list returns
        /// false; the first leaves everything unchanged, while the second comes after both codesets
        /// may already have been replaced. Exceptions are logged and rethrown.
        /// </summary>
        private (bool,string) RestoreFromBackup(ConfiguratorViewModel contentData, bool updateDevice=true)
        {
            _log.Event(LogEventLevel.Verbose, "Restoring From Backup Updating Device ? " + (updateDevice ? "Yes" : "No"));
          
           
            try
            {

                if (updateDevice)
                {
                    // The old device is disposed only when the snapshot carries replacement device
                    // info. Without it the method returns false below and the current device stays
                    // untouched.
                    if (ActiveDevice != null && contentData.ActiveDeviceInfo?.DeviceInfo != null)
                    {
                        ActiveDevice?.Dispose();
                        OnConnectionStateChange(false);
                    }
                   

                    if (contentData.ActiveDeviceInfo != null)
                    {
                        if (contentData.ActiveDeviceInfo.DeviceInfo != null)
                        {
                            // The device is rebuilt from the saved network fields. Make, model and
                            // type are not part of the device info and go to the current label
                            // fields instead.
                            ActiveDevice = new GlobalCacheActiveDevice(new GlobalCacheDeviceInfo
                            {
                                IpAddress = contentData.ActiveDeviceInfo.DeviceInfo.IpAddress,
                                ConfigURL = contentData.ActiveDeviceInfo.DeviceInfo.ConfigUrl,
                                UUID = contentData.ActiveDeviceInfo.DeviceInfo.UUID,
                                Revision = contentData.ActiveDeviceInfo.DeviceInfo.Revision,
                                PCB_PN = contentData.ActiveDeviceInfo.DeviceInfo.PCB_PN,
                                Status = contentData.ActiveDeviceInfo.DeviceInfo.Status,
                                MAC = contentData.ActiveDeviceInfo.DeviceInfo.MAC
                            }, _iHttpClient, _log);

                            _currentMake = contentData.ActiveDeviceInfo.DeviceInfo.Make;
                            _currentModel = contentData.ActiveDeviceInfo.DeviceInfo.Model;
                            _currentType = contentData.ActiveDeviceInfo.DeviceInfo.Type;
                        }
                        else
                        {
                            return (false, "You must provide a Device Info Section to your configuration");
                        }

                        // Restores the port that was saved together with the device.
                        ActiveDevice.SetPort(contentData.ActiveDeviceInfo.Port);
                        OnSetupEvent();
                        OnDeviceEvent();
                        OnConnectionStateChange(ActiveDevice.IsOnline);
                    }
                }

                // Null sections keep the current values, so a snapshot without codesets leaves
                // both codesets as they are.
                if (contentData.CustomCodeset != null)
                {
                    _uploadedBrand = contentData.CustomCodeset;
                }
                

                if (contentData.Codeset != null)
                {
                    _codeSet = contentData.Codeset;
                }

                _log.Event(LogEventLevel.Verbose, "Restoring Commands  From Backup");
                if (contentData.Commands != null)
                {
                    // The handler moves to the new object, so the old object no longer raises
                    // CommandEvent through this class.
                    _commands.CommandEventListChanged -= CommandsOnCommandEventListChanged;
                    _commands = contentData.Commands;
                    _commands.CommandEventListChanged+= CommandsOnCommandEventListChanged;
                }
                
                _commands.NotifyEventStates();

                // From here _commands is the same object as contentData.Commands, so each command
                // found by name is normally itself, and the effect is that all commands and events
                // receive new GUID ids. Ids a client held before the restore therefore no longer
                // match. With duplicate names, the events and alias of a later command are copied
                // onto the first command with that name.
                if (contentData.Commands != null && _commands.CommandList != null)
                {
                    foreach (var command in contentData.Commands.CommandList)
                    {
                        var exsistingCommand = _commands.CommandList.FirstOrDefault(x => x.Name == command.Name);
                        if (exsistingCommand != null)
                        {
                            _log.Event(LogEventLevel.Verbose, "Patching Command "+command.Name);
                            exsistingCommand.Events = command.Events;
                            exsistingCommand.Alias = command.Alias;
                            exsistingCommand.Id = Guid.NewGuid().ToString();
                            foreach (var functionEvent in exsistingCommand.Events)
                            {
                                functionEvent.Id = Guid.NewGuid().ToString();
                            }
                            continue;
                        }

                        // New commands get fresh ids for themselves and for every event, just as
                        // patched ones do.
                        command.Id = Guid.NewGuid().ToString();
                        foreach (var functionEvent in command.Events)
                        {
                            functionEvent.Id = Guid.NewGuid().ToString();
                        }
                        _commands.CommandList.Add(command);
                    }
                }
                else
                {
                    return (false, "Command List Missing in your configuration");
                }

                
            }
            catch (Exception e)
            {
                _log.Exception(e,"Exception Restoring From Backup {e}");
                throw;
            }

            return (true, "Success");
        }

        /// <summary>
        /// Pings the IP address in the posted device info and returns the ping result. The body is
        /// parsed before the method check, so any method with an unparsable body gets the JSON
        /// error. Only JSON exceptions are caught here.
        /// </summary>
        private void TestConnectionHandler(IHttpCwsRequest request, IHttpCwsResponse response)
        {
            try
            {
                var ipAddressViewModel = JsonConvert.DeserializeObject<GlobalCacheDeviceInfo>(request.GetContents());

                if (request.HttpMethod == HttpCwsResources.POST)
                {
                    var pingHandler = new PingClass();

                    // A missing body or an empty address is answered with a message and no ping.
                    if (String.IsNullOrEmpty(ipAddressViewModel?.IpAddress))
                    {
                        response.SetStatusCode(200);
                        response.SetContentType(HttpCwsResources.ContentTypeJson);
                        response.SetContent(JsonConvert.SerializeObject(new JsendResponse
                        {
                            Status = ApiStatus.Success,
                            Data = "Ip Address not correctly formed"
                        }, Formatting.Indented));
                        return;
                    }
                    var resultHost = pingHandler.Ping(ipAddressViewModel.IpAddress);
                    response.SetStatusCode(200);
                    response.SetContentType(HttpCwsResources.ContentTypeJson);
                    response.SetContent(JsonConvert.SerializeObject(new JsendResponse
                    {
                        Status = ApiStatus.Ok,
                        Data = resultHost
                    }, Formatting.Indented));







                }
                else
                {
                    response.UnsupportedMethodError(request.HttpMethod);
                }
            }
            catch (JsonException)
            {
                response.JsonError(request.HttpMethod);
            }
        }

        /// <summary>
        /// GET returns the in-memory commands. PATCH replaces them wholesale with the posted
        /// object, keeps the ids it contains, and does not save; the config file changes only on a
        /// later save.
        /// </summary>
        private void GetCommands(IHttpCwsRequest request, IHttpCwsResponse response)
        {
            try
            {
                if (request.HttpMethod == HttpCwsResources.GET)
                {
                    response.SetStatusCode(200);
                    response.SetContentType(HttpCwsResources.ContentTypeJson);
                    response.SetContent(JsonConvert.SerializeObject(new JsendResponse
                    {
                        Status = ApiStatus.Ok,
                        Data = _commands
                    }, Formatting.Indented));
                }
                //If the method is PATCH in this context usage is to bulk reseat for the consumer
                else if (request.HttpMethod == HttpCwsResources.PATCH)
                {
                    // A body that deserializes to null is answered with a JSON error, and
                    // _commands is left unchanged.
                    var contentdata = JsonConvert.DeserializeObject<DriverCommands>(request.GetContents());
                    if (contentdata == null)
                    {
                        response.JsonError(request.GetContents());
                        return;
                    }
                    _commands.CommandEventListChanged -= CommandsOnCommandEventListChanged;
                    _commands = contentdata;
                    _commands.CommandEventListChanged += CommandsOnCommandEventListChanged;
                    response.SetStatusCode(200);
                    response.SetContentType(HttpCwsResources.ContentTypeJson);

                    response.SetContent(JsonConvert.SerializeObject(new JsendResponse
                    {
                        Status = ApiStatus.Ok,
                        Data = _commands
                    }, Formatting.Indented));
                }
                else
                {
                    response.UnsupportedMethodError(request.HttpMethod);
                }
            }
            catch (Exception e)
            {
                response.Error(e);
            }
        }

        private void GetCommandsPersistant(IHttpCwsRequest request, IHttpCwsResponse response)
        {
            var commands = TryRestoreCommandFromPersistantStorage();
            try
            {
                if (request.HttpMethod == HttpCwsResources.GET)
                {
                    response.SetStatusCode(200);
                    response.SetContentType(HttpCwsResources.ContentTypeJson);
                    response.SetContent(JsonConvert.SerializeObject(new JsendResponse
                    {
                        Status = ApiStatus.Ok,
                        Data = commands
                    }, Formatting.Indented));
                }
                
                else
                {
                    response.UnsupportedMethodError(request.HttpMethod);
                }
            }
            catch (Exception e)
            {
                response.Error(e);
            }
        }

        /// <summary>
        /// Adds one event to a command. The posted event names an IR function, and its IR codes are
        /// looked up in the applied codeset. Any id sent by the client is replaced with a new GUID.
        /// Both rejections answer 200 with a message: no applied codeset, or a function name not in
        /// the codeset.
        /// </summary>
        private void AddEvent(IHttpCwsRequest request, IHttpCwsResponse response)
        {
            try
            {
                if (request.HttpMethod == HttpCwsResources.PUT)
                {
                    var commandId = request.match.Groups["Id"].Value;

                    // We are going to Get the FunctionName From the event.irFunction then get the Actual Hex Codes And Create a complete event
                    var contents = request.GetContents();
                    var newEvent = JsonConvert.DeserializeObject<FunctionEvent>(contents);
                    newEvent.Id = Guid.NewGuid().ToString();
                    response.SetStatusCode(200);
                    response.SetContentType(HttpCwsResources.ContentTypeJson);
                    if (_codeSet == null || _codeSet.Count == 0)
                    {
                        response.SetContent(JsonConvert.SerializeObject(new JsendResponse
                        {
                            Status = ApiStatus.Success,
                            Data = "Codeset must be set before adding events"
                        }, Formatting.Indented));
                    }
                    else
                    {
                        // The first entry whose Function equals the event's IrFunction supplies
                        // Code1 and Code2. The comparison is exact and case-sensitive.
                        var searchcode = _codeSet.FirstOrDefault(x => x.Function == newEvent.IrFunction);
                        if (searchcode==null)
                        {
                            response.SetContent(JsonConvert.SerializeObject(new JsendResponse
                            {
                                Status = ApiStatus.Success,
                                Data = "IrFunction not found in current codeset"
                            }, Formatting.Indented));
                        }
                        else
                        {

                            var irdata = new IrData()
                            {
                                Code1 = searchcode.Code1,
                                Code2 = searchcode.Code2,
                            };
                            newEvent.data = irdata;
                            // The response carries whatever AddEventByCommandID returns for that
                            // command id.
                            var brandCommands = _commands.AddEventByCommandID(commandId,newEvent);
                            response.SetContent(JsonConvert.SerializeObject(new JsendResponse
                            {
                                Status = ApiStatus.Ok,
                                Data = brandCommands
                            }, Formatting.Indented));
                        }
                        
                    }
                    
                }
                else
                {
                    response.UnsupportedMethodError(request.HttpMethod);
                }
            }
            catch (Exception re)
            {
                response.Error(re);
            }
        }

        /// <summary>
        /// Sends one stored event and returns the device's reply. It does not check the licence.
        /// The async send is run synchronously so that the handler can write the result.
        /// </summary>
        private void TestEvent(IHttpCwsRequest request, IHttpCwsResponse response)
        {
            var commandId = request.match.Groups["Id"].Value;
            var eventId = request.match.Groups["EventId"].Value;
            try
            {


                if (request.HttpMethod == HttpCwsResources.POST)
                {
                    var result = AsyncHelper.RunSync(() => SendTestEvent(commandId, eventId));
                    response.SetStatusCode(200);
                    response.SetContentType(HttpCwsResources.ContentTypeJson);
                    response.SetContent(JsonConvert.SerializeObject(new JsendResponse
                    {
                        Status = ApiStatus.Ok,
                        Data = result
                    }, Formatting.Indented));
                }
                else
                {
                    response.UnsupportedMethodError(request.HttpMethod);
                }
            }
            catch (Exception e)
            {
                response.Error(e);
            }
        }

        /// <summary>
        /// With no active device nothing is sent, and an empty response model is returned.
        /// </summary>
        private async Task<IrCommandResponseViewModel> SendTestEvent(string commandId, string eventId)
        {
            var irCommandResponseViewModel = new IrCommandResponseViewModel();
            var commandEvent = _commands.GetEventForCommand(commandId, eventId);
            if (ActiveDevice!=null)
            {
                irCommandResponseViewModel = await ActiveDevice.SendCommand(commandEvent);
            }
            return irCommandResponseViewModel;
        }

        /// <summary>
        /// GET returns every event of the command and ignores the event id. DELETE removes one
        /// event. PATCH replaces one event with the posted one, refreshing its IR codes from the
        /// applied codeset when the function is found there. With no applied codeset the PATCH
        /// throws and ends in the error response.
        /// </summary>
        private void CrudEvents(IHttpCwsRequest request, IHttpCwsResponse response)
        {
            var commandId = request.match.Groups["Id"].Value;
            var eventId = request.match.Groups["EventId"].Value;
            try
            {
                switch (request.HttpMethod)
                {
                    case HttpCwsResources.GET:
                        response.SetStatusCode(200);
                        response.SetContentType(HttpCwsResources.ContentTypeJson);
                        var commandEvents = _commands.GetEventsForCommand(commandId);
                        if (commandEvents != null)
                        {
                            response.SetContent(JsonConvert.SerializeObject(new JsendResponse
                            {
                                Status = ApiStatus.Ok,
                                Data = commandEvents
                            }, Formatting.Indented));
                        }
                        else
                        {
                            response.SetContent(JsonConvert.SerializeObject(new JsendResponse
                            {
                                Status = ApiStatus.Success,
                                Data = "Command or Event not found"
                            }, Formatting.Indented));
                        }

                        break;
                    case HttpCwsResources.DELETE:
                        
                        response.SetStatusCode(200);
                        response.SetContentType(HttpCwsResources.ContentTypeJson);
                        if (_commands.RemoveEvent(commandId, eventId))
                        {
                            response.SetContent(JsonConvert.SerializeObject(new JsendResponse
                            {
                                Status = ApiStatus.Ok,
                                Data = "Event Deleted"
                            }, Formatting.Indented));
                        }
                        else
                        {
                            response.SetContent(JsonConvert.SerializeObject(new JsendResponse
                            {
                                Status = ApiStatus.Success,
                                Data = "Command or Event not found"
                            }, Formatting.Indented));
                        }
                        break;

                    case HttpCwsResources.PATCH:
                        var contents = request.GetContents();
                        var eventData = JsonConvert.DeserializeObject<FunctionEvent>(contents);
                        // When the function is not in the codeset, the event keeps whatever data
                        // the client posted.
                        var post_ircode = _codeSet.FirstOrDefault(x => x.Function == eventData.IrFunction);
                        if (post_ircode!=null)
                        {
                            eventData.data = new IrData()
                            {
                                Code1 = post_ircode.Code1,
                                Code2 = post_ircode.Code2,
                            };
                        }
                        response.SetStatusCode(200);
                        response.SetContentType(HttpCwsResources.ContentTypeJson);
                        var brandCommands = _commands.UpdateEvent(commandId, eventId , eventData);
                        if (brandCommands != null)
                        {
                            response.SetContent(JsonConvert.SerializeObject(new JsendResponse
                            {
                                Status = ApiStatus.Ok,
                                Data = brandCommands
                            }, Formatting.Indented));
                        }
                        else
                        {
                            response.SetContent(JsonConvert.SerializeObject(new JsendResponse
                            {
                                Status = ApiStatus.Success,
                                Data = "Command or Event not found"
                            }, Formatting.Indented));
                        }

                        break;

                    default:
                        response.UnsupportedMethodError(request.HttpMethod);
                        break;
                }
            }
            catch (Exception e)
            {
                response.Error(e);
            }
        }

        /// <summary>
        /// Works on the whole event list of one command. GET returns it. PATCH edits existing
        /// events by id after three order checks. POST replaces the list with the posted events,
        /// filling in IR codes from the applied codeset, and does no order checks.
        /// </summary>
        private void CrudCodeset(IHttpCwsRequest request, IHttpCwsResponse response)
        {
            var commandId = request.match.Groups["Id"].Value;
            try
            {
                switch (request.HttpMethod)
                {
                    case HttpCwsResources.GET:
                        response.SetStatusCode(200);
                        response.SetContentType(HttpCwsResources.ContentTypeJson);
                        response.SetContent(JsonConvert.SerializeObject(new JsendResponse
                        {
                            Status = ApiStatus.Ok,
                            Data = _commands.GetEventsForCommand(commandId)
                        }, Formatting.Indented));
                        break;

                    case HttpCwsResources.PATCH:
                        response.SetStatusCode(200);
                        response.SetContentType(HttpCwsResources.ContentTypeJson);

                        var events = JsonConvert.DeserializeObject<List<FunctionEvent>>(request.GetContents());
                        var commandToPatch = _commands.CommandList.FirstOrDefault(x => x.Id == commandId);
                        if (commandToPatch == null)
                        {
                            response.SetContent(JsonConvert.SerializeObject(new JsendResponse
                            {
                                Status = ApiStatus.Success,
                                Data = "Command not found"
                            }, Formatting.Indented));
                            break;
                        }

                        // Validate the order field for the incoming data to make sure it is not included in any other Data in the events
                        if (!ValidateOrderIncluded(events))
                        {
                            response.SetContent(JsonConvert.SerializeObject(new JsendResponse
                            {
                                Status = ApiStatus.Success,
                                Data = "Order field must be unique and non-zero for all elements"
                            }, Formatting.Indented));

                            break;
                        }

                        // Validation for Potential duplicate orders (when a command has exsistng order marks)
                        if (!ValidateOrderIdNotInOtherElements(events, commandToPatch))
                        {
                            response.SetContent(JsonConvert.SerializeObject(new JsendResponse
                            {
                                Status = ApiStatus.Success,
                                Data = "Order is included in another existing element"
                            }, Formatting.Indented));

                            break;
                        }

                        // Make sure that the Order in the patch fits within the existing Order Space

                        if (!ValidateOrderWithinRange(events, commandToPatch))
                        {
                            response.SetContent(JsonConvert.SerializeObject(new JsendResponse
                            {
                                Status = ApiStatus.Success,
                                Data = "Order is outwith exsisting Range"
                            }, Formatting.Indented));

                            break;
                        }

                        // PatchData changes the events in place, so the command in _commands is
                        // updated even though the variable is reassigned.
                        commandToPatch = PatchData(events, commandToPatch);



                        response.SetContent(JsonConvert.SerializeObject(new JsendResponse
                        {
                            Status = ApiStatus.Ok,
                            Data = commandToPatch.Events
                        }, Formatting.Indented));
                        break;

                    // Add an Entire Codeset To an Event?
                    case HttpCwsResources.POST:
                        response.SetStatusCode(200);
                        response.SetContentType(HttpCwsResources.ContentTypeJson);
                        var eventsdata =
                            JsonConvert.DeserializeObject<List<FunctionEvent>>(request.GetContents());
                        // The whole event list is replaced, so events left out of the posted list
                        // are dropped from the command.
                        var commandFind = _commands.CommandList.FirstOrDefault(x => x.Id == commandId);
                        if (commandFind == null)
                        {
                            response.SetContent(JsonConvert.SerializeObject(new JsendResponse
                            {
                                Status = ApiStatus.Success,
                                Data = "Command not found"
                            }, Formatting.Indented));
                            break;
                        }

                        if (eventsdata != null)
                        {
                            foreach (var eventToUpdate in eventsdata)
                            {
                                // With no applied codeset this lookup throws, and the catch
                                // reports the error.
                                var post_ircode = _codeSet.FirstOrDefault(x => x.Function == eventToUpdate.IrFunction);
                                if (post_ircode!=null)
                                {
                                    eventToUpdate.data = new IrData()
                                    {
                                        Code1 = post_ircode.Code1,
                                        Code2 = post_ircode.Code2,
                                    };
                                }
                            
                            }
                            commandFind.Events = eventsdata;
                            response.SetContent(JsonConvert.SerializeObject(new JsendResponse
                            {
                                Status = ApiStatus.Success,
                                Data = commandFind
                            }, Formatting.Indented));
                            break;

                        }

                        response.SetContent(JsonConvert.SerializeObject(new JsendResponse
                        {
                            Status = ApiStatus.Ok,
                            Data = "Error in POST Data Deserialisation"
                        }, Formatting.Indented));
                        break;

                    default:

                        response.UnsupportedMethodError(request.HttpMethod);
                        break;
                }
            }
            catch (Exception e)
            {
                _log.Exception(e,"Error in Crud for Codeset");
                response.Error(e);
            }
        }


        /// <summary>
        /// Updates, in place, only those existing events whose id appears in the patch. Patch
        /// entries with unknown ids are ignored. A null IrFunction or data and an empty MsDelay or
        /// Repeat mean "keep the current value", but Order is always copied.
        /// </summary>
        public static SystemFunction PatchData(List<FunctionEvent> updatedEvents, SystemFunction commandToPatch)
        {
            foreach (var existingEvent in commandToPatch.Events)
            {
                var patchedEvent =
                    updatedEvents.FirstOrDefault(x => x.Id == existingEvent.Id);
                if (patchedEvent != null)
                {
                    if (patchedEvent.IrFunction != null)
                    {
                        existingEvent.IrFunction = patchedEvent.IrFunction;
                    }

                    if (patchedEvent.MsDelay.HasValue)
                    {
                        existingEvent.MsDelay = patchedEvent.MsDelay;
                    }

                    if (patchedEvent.Repeat.HasValue)
                    {
                        existingEvent.Repeat = patchedEvent.Repeat;
                    }

                    if (patchedEvent.data != null)
                    {
                        existingEvent.data = patchedEvent.data;
                    }
                    existingEvent.Order = patchedEvent.Order;


                   
                }
            }

            return commandToPatch;
        }

        /// <summary>
        /// Rejects a patch when any event left out of it already holds an order that the patch
        /// assigns. Events inside the patch are skipped, because their own orders are being
        /// replaced.
        /// </summary>
        public static bool ValidateOrderIdNotInOtherElements(List<FunctionEvent> updatedEvents,
            SystemFunction commandToPatch)
        {
            var ids = updatedEvents.Select(patchEvent => patchEvent.Id).ToList();
            foreach (var commandEvent in commandToPatch.Events)
            {
                
                if (ids.Contains(commandEvent.Id)) continue;
                if (updatedEvents.Any(patchEvent => patchEvent.Order == commandEvent.Order))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Requires every order in the patch to be distinct and non-zero. For example, orders 1, 2,
        /// 2 fail at the first loop, and 0, 1 fail at the second. Two entries that share an id are
        /// not compared with each other.
        /// </summary>
        public static bool ValidateOrderIncluded(List<FunctionEvent> events)
        {
           
            foreach (var thisevent in events)
            {
                if (events.Any(x => x.Id != thisevent.Id && x.Order == thisevent.Order))
                {
                    return false;
                }
            }
            foreach (var e in events)
            {
                if (e.Order == 0)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// The highest order in the patch may not exceed the command's current highest order. For
        /// example, existing orders 1 to 3 reject a patch that uses order 4. Either list being
        /// empty makes Max throw.
        /// </summary>
        public static bool ValidateOrderWithinRange(List<FunctionEvent> updatedEvents, SystemFunction commandToPatch)
        {
            int maxOrderUpdate = updatedEvents.Max(x => x.Order);
            int maxOrderExisting = commandToPatch.Events.Max(x => x.Order);

           

            if (maxOrderUpdate > maxOrderExisting)
            {
                
                return false;
            }

            return true;
        }

        /// <summary>
        /// Discovery runs before the method check, so every request waits for it. Only devices
        /// whose model equals the IR model string are kept. When discovery throws or returns null,
        /// the GET answers with null data. When the discovery address is all zeros, the fixed
        /// sample list below is returned instead. Errors after discovery are only logged and no
        /// response is written.
        /// </summary>
        private void GetDeviceHandler(IHttpCwsRequest request, IHttpCwsResponse response)
        {
            List<GlobalCacheDeviceInfo> itachDevices = null;

            try
            {
                // The second argument is the value passed to discovery for how long to listen.
                var discoveredDevices = ITachDiscovery.DiscoverSocket(_ipAddressDiscovery, 10f);

                if (discoveredDevices != null)
                {
                    _log.Event(LogEventLevel.Verbose,$"Discovery  returned {discoveredDevices.Count} devices");
                    itachDevices = discoveredDevices.FindAll(x => x.Model == "iTachIP2IR");
                    _log.Event(LogEventLevel.Verbose,$"Discovery  returned {itachDevices.Count} devices");

                }
            }
            catch (Exception e)
            {
                _log.Exception(e,$"Exception in Discovery {_ipAddressDiscovery}");
            }



            try
            {
                if (request.HttpMethod == HttpCwsResources.GET)
                {
                    List<GlobalCacheDeviceInfo> gcDevices = new List<GlobalCacheDeviceInfo>()
                    {
                        new GlobalCacheDeviceInfo()
                        {
                            UUID = " GlobalCache_000C1E0595C5",
                            SDKClass = "Utility",
                            Make = "GlobalCache",
                            Model = "iTachIP2CC",
                            Revision = "710-1008-05",
                            PackageLevel = "GCPK001",
                            ConfigURL = "http://192.168.09.191",
                            PCB_PN = "025-0029-02",
                            Status = "Ready",
                            MAC = "000C1E0595C5",
                            IpAddress = "192.168.10.72",
                        },
                        new GlobalCacheDeviceInfo()
                        {
                            UUID = "GlobalCache_000C1E067482",
                            SDKClass = "Utility",
                            Make = "GlobalCache",
                            Model = "iTachIP2IR",
                            Revision = "710-1005-05",
                            PackageLevel = "GCPK002",
                            ConfigURL = "http://192.168.10.97",
                            PCB_PN = "025-0028-03",
                            Status = "Ready",
                            MAC = "000C1E067482",
                            IpAddress = "192.168.10.97",
                        },

                        new GlobalCacheDeviceInfo()
                        {
                            UUID = "GlobalCache_000C1E067483",
                            SDKClass = "Utility",
                            Make = "GlobalCache",
                            Model = "iTachIP2IR",
                            Revision = "710-1005-05",
                            PackageLevel = "GCPK002",
                            ConfigURL = "http://192.168.10.72",
                            PCB_PN = "025-0028-03",
                            Status = "Ready",
                            MAC = "000C1E067483",
                            IpAddress = "192.168.10.98",
                        }
                    };
                    if (_ipAddressDiscovery != null && _ipAddressDiscovery.ToString() == "0.0.0.0")
                    {
                        response.SetStatusCode(200);
                        response.SetContentType(HttpCwsResources.ContentTypeJson);
                        response.SetContent(JsonConvert.SerializeObject(new JsendResponse
                        {
                            Status = ApiStatus.Ok,
                            Data = gcDevices
                        }, Formatting.Indented));
                    }
                    else
                    {
                       
                        response.SetStatusCode(200);
                        response.SetContentType(HttpCwsResources.ContentTypeJson);
                        response.SetContent(JsonConvert.SerializeObject(new JsendResponse
                        {
                            Status = ApiStatus.Ok,
                            Data = itachDevices
                        }, Formatting.Indented));
                    }
                }
                else
                {
                    response.UnsupportedMethodError(request.HttpMethod);
                }
            }
            catch (Exception e)
            {
                _log.Exception(e,"Discovery");
            }
        }

        /// <summary>
        /// Sets the port of the active device to the raw route segment and announces the device
        /// again. There is no try, so an exception from SetPort leaves this handler.
        /// </summary>
        private void SetDevicePort(IHttpCwsRequest request, IHttpCwsResponse response)
        {
            if (request.HttpMethod == HttpCwsResources.POST)
            {
                var portId = request.match.Groups["portID"].Value;
                response.SetStatusCode(200);
                response.SetContentType(HttpCwsResources.ContentTypeJson);
                if (ActiveDevice != null)
                {
                    ActiveDevice.SetPort(portId);
                    OnDeviceEvent();
                    response.SetContent(JsonConvert.SerializeObject(new JsendResponse
                    {
                        Status = ApiStatus.Ok,
                        Data = "Port Set"
                    }, Formatting.Indented));
                }
                else
                {
                    response.SetContent(JsonConvert.SerializeObject(new JsendResponse
                    {
                        Status = ApiStatus.Success,
                        Data = "Device Not Set"
                    }, Formatting.Indented));
                }
            }

            else
            {
                response.UnsupportedMethodError(request.HttpMethod);
            }
        }

        /// <summary>
        /// GET returns the active device with unescaped labels. POST replaces the device with one
        /// built from the posted device info and announces it. The current make, type and model are
        /// not changed, and nothing is saved.
        /// </summary>
        private void DeviceHandler(IHttpCwsRequest request, IHttpCwsResponse response)
        {
            try
            {
                if (request.HttpMethod == HttpCwsResources.GET)
                {
                    response.SetStatusCode(200);
                    response.SetContentType(HttpCwsResources.ContentTypeJson);
                    if (ActiveDevice != null)
                    {
                        var deviceViewModel = new GlobalCacheDeviceInfoViewModel(ActiveDevice, ReplaceSpecialCharacters(_currentMake),
                           ReplaceSpecialCharacters(_currentType), ReplaceSpecialCharacters(_currentModel));
                        response.SetContent(JsonConvert.SerializeObject(new JsendResponse
                        {
                            Status = ApiStatus.Ok,
                            Data = deviceViewModel
                        }, Formatting.Indented));
                    }
                    else
                    {
                        response.SetContent(JsonConvert.SerializeObject(new JsendResponse
                        {
                            Status = ApiStatus.Success,
                            Data = "Device Not Set"
                        }, Formatting.Indented));
                    }
                    
                }

                else if (request.HttpMethod == HttpCwsResources.POST)
                {
                    var deviceInfo = JsonConvert.DeserializeObject<GlobalCacheDeviceInfo>(request.GetContents());
                    if (ActiveDevice != null)
                    {
                        // A device that is already disposed is not disposed again, but subscribers
                        // are still told it went offline before the new one is announced.
                        if (!ActiveDevice.IsDisposed)
                        {
                            ActiveDevice.Dispose();
                        }
                        OnConnectionStateChange(false);
                    }

                    
                    ActiveDevice = new GlobalCacheActiveDevice(deviceInfo, _iHttpClient, _log);
                    OnConnectionStateChange(ActiveDevice.IsOnline);
                    OnDeviceEvent();
                    response.SetStatusCode(200);
                    response.SetContentType(HttpCwsResources.ContentTypeJson);
                    response.SetContent(JsonConvert.SerializeObject(new JsendResponse
                    {
                        Status = ApiStatus.Ok,
                        Data = deviceInfo
                    }, Formatting.Indented));
                }
                else
                {
                    response.UnsupportedMethodError(request.HttpMethod);
                }
            }
            catch (JsonSerializationException)
            {
                response.JsonError(request.GetContents());
            }
            catch (Exception e)
            {
                response.Error(e);
            }
        }

        /// <summary>
        /// Replaces the active device with one built only from the posted IP address and config
        /// URL. The new device stays active even when it is offline; the response then says it was
        /// not found, and no connection event is raised.
        /// </summary>
        private void NewDeviceHandler(IHttpCwsRequest request, IHttpCwsResponse response)
        {
            try
            {
                if (request.HttpMethod == HttpCwsResources.POST)
                {
                    var newDevice = JsonConvert.DeserializeObject<NewGlobalCacheDevice>(request.GetContents());
                    ActiveDevice?.Dispose();
                    var newDeviceinfo = new GlobalCacheDeviceInfo
                    {
                        ConfigURL = newDevice.ConfigURL,
                        IpAddress = newDevice.IpAddress,
                    };
                    ActiveDevice = new GlobalCacheActiveDevice(newDeviceinfo, _iHttpClient, _log);
                    _log.Event(LogEventLevel.Verbose, "Creating New Device ");

                    OnDeviceEvent();
                    
                    if (ActiveDevice.IsOnline)
                    {
                        _log.Event(LogEventLevel.Verbose, "New Device Online ");
                        OnConnectionStateChange(ActiveDevice.IsOnline);
                        response.SetStatusCode(200);
                        response.SetContentType(HttpCwsResources.ContentTypeJson);
                        response.SetContent(JsonConvert.SerializeObject(new JsendResponse
                        {
                            Status = ApiStatus.Ok,
                            Data = newDevice
                        }, Formatting.Indented));

                    }
                    else
                    {
                        response.SetStatusCode(200);
                        response.SetContentType(HttpCwsResources.ContentTypeJson);
                        _log.Event(LogEventLevel.Verbose, "Creating New Online Check Failed!!");
                        response.SetContent(JsonConvert.SerializeObject(new JsendResponse
                        {
                            Status = ApiStatus.Success,
                            Data = "Device Not Found"
                        }, Formatting.Indented));
                    }
                    
                }
                else
                {
                    response.UnsupportedMethodError(request.HttpMethod);
                }
            }
            catch (JsonSerializationException)
            {
                response.JsonError(request.GetContents());
            }
            catch (Exception e)
            {
                response.Error(e);
            }
        }

        /// <summary>
        /// Lists the brands for the brand picker. The online list is fetched only when the server
        /// answers the online check. The three built-in brands are added if missing, the list is
        /// sorted by ordinal comparison, and then the uploaded custom brand is put first. Errors
        /// are only logged and no response is written.
        /// </summary>
        private void BrandHandler(IHttpCwsRequest request, IHttpCwsResponse response)
        {
            try
            {
                if (request.HttpMethod == HttpCwsResources.GET)
                {
                    var brands = new List<Brand>();
                    IrDBresponsive = _cacheCloud.CheckIsServerOnline().Result;
                    if (IrDBresponsive)
                    {
                        try
                        {
                            // The result is cast to List<Brand>. A failed cast or a failed call is
                            // treated like an offline server, and only the built-in brands remain.
                            brands = (List<Brand>) _cacheCloud.GetBrands().Result;
                            IrDBresponsive = true;
                        }
                        catch (Exception)
                        {
                            _log.Event(LogEventLevel.Information, "IrDB Is not Responding BRANDS HANDLER!");
                            IrDBresponsive = false;
                        }

                    }
                    
                    if (brands.All(x => x.Name != "Sony: SELLEVAN"))
                    {
                        // Inserting at 0, 1 and 2 is always in range, because each earlier insert
                        // or the online list supplies enough items. The sort below decides the
                        // final positions anyway.
                        brands.Insert(0, new Brand
                        {
                            Name = "Sony: SELLEVAN"
                        });
                    }

                    if (brands.All(x => x.Name != "Samsung: SELLEVAN"))
                    {
                        brands.Insert(1, new Brand
                        {
                            Name = "Samsung: SELLEVAN"
                        });
                    }
                    if (brands.All(x => x.Name != "Panasonic: SELLEVAN"))
                    {
                        brands.Insert(2, new Brand
                        {
                            Name = "Panasonic: SELLEVAN"
                        });
                    }

                    // Ordinal comparison sorts upper-case letters before lower-case ones, so for
                    // example "Zeta" comes before "alpha".
                    brands.Sort(delegate (Brand p1, Brand p2) { return String.Compare(p1.Name, p2.Name, StringComparison.Ordinal); });

                    // Inserted after the sort, so the custom brand always appears first.
                    if (_uploadedBrand != null)
                    {
                        brands.Insert(0, new Brand
                        {
                            Name = _uploadedBrand.BrandLabel
                        });
                    }


                    response.SetStatusCode(200);
                    response.SetContentType(HttpCwsResources.ContentTypeJson);
                    response.SetContent(JsonConvert.SerializeObject(new JsendResponse
                    {
                        Status = ApiStatus.Ok,
                        Data = brands
                    }, Formatting.Indented));
                }
                else
                {
                    response.UnsupportedMethodError(request.HttpMethod);
                }
            }
            catch (Exception e)
            {
                _log.Exception(e,"Brands");
            }
        }

        /// <summary>
        /// Resolves the types for a brand in this order: the uploaded custom brand, then any brand
        /// whose name contains the built-in marker (always the single type TV), and otherwise the
        /// online database. Offline and failed lookups answer 200 with a message rather than a
        /// list.
        /// </summary>
        private void TypeHandler(IHttpCwsRequest request, IHttpCwsResponse response)
        {
            if (request.HttpMethod == HttpCwsResources.GET)
            {
                var brand = request.match.Groups["BRAND"].Value;
                _log.Event(LogEventLevel.Verbose, "BRAND: " + ReplaceSpecialCharacters(brand));
                if (_uploadedBrand != null)
                {
                    if (brand == _uploadedBrand.BrandLabel)
                    {
                        var types = new List<BrandType>();
                        types.Add(new BrandType
                        {
                            Type = _uploadedBrand.Type,
                            Brand = _uploadedBrand.BrandLabel,
                        });
                        response.SetStatusCode(200);
                        response.SetContentType(HttpCwsResources.ContentTypeJson);
                        response.SetContent(JsonConvert.SerializeObject(new JsendResponse
                        {
                            Status = ApiStatus.Ok,
                            Data = types
                        }, Formatting.Indented));
                        return;
                    }
                }

                if (brand.Contains("SELLEVAN"))
                {
                    IList<BrandType> types = new List<BrandType>();
                    types.Insert(0, new BrandType
                    {
                        Brand = brand,
                        Type = "TV",
                    });
                    response.SetStatusCode(200);
                    response.SetContentType(HttpCwsResources.ContentTypeJson);
                    response.SetContent(JsonConvert.SerializeObject(new JsendResponse
                    {
                        Status = ApiStatus.Ok,
                        Data = types
                    }, Formatting.Indented));
                    return;
                }

                // Blocks on the online check. The result is also stored in IrDBresponsive.
                IrDBresponsive = _cacheCloud.CheckIsServerOnline().Result;
                if (IrDBresponsive)
                {
                    IList<BrandType> types = new List<BrandType>();
                    try
                    {
                        types = _cacheCloud.GetTypesForGivenBrand(brand).Result;
                        response.SetStatusCode(200);
                        response.SetContentType(HttpCwsResources.ContentTypeJson);
                        response.SetContent(JsonConvert.SerializeObject(new JsendResponse
                        {
                            Status = ApiStatus.Ok,
                            Data = types
                        }, Formatting.Indented));
                    }
                    catch (Exception)
                    {
                        _log.Event(LogEventLevel.Information, "IrDB Is not Responding Type!");
                        response.SetStatusCode(200);
                        response.SetContentType(HttpCwsResources.ContentTypeJson);
                        response.SetContent(JsonConvert.SerializeObject(new JsendResponse
                        {
                            Status = ApiStatus.Success,
                            Data = "IrDB Type Requested and IrDB not responding"
                        }, Formatting.Indented));
                    }
                }
                else
                {
                    response.SetStatusCode(200);
                    response.SetContentType(HttpCwsResources.ContentTypeJson);
                    _log.Event(LogEventLevel.Information, "IrDB Is not Responding Type!");
                    response.SetContent(JsonConvert.SerializeObject(new JsendResponse
                    {
                        Status = ApiStatus.Success,
                        Data = "IrDB Type Requested and IrDB not responding"
                    }, Formatting.Indented));
                }
            }
            else
            {
                response.UnsupportedMethodError(request.HttpMethod);
            }
        }

        /// <summary>
        /// Resolves models with the same precedence as TypeHandler. For a built-in brand the single
        /// model uses the brand string as both its id and its name, and that id later arrives as
        /// the CODE segment of SetCodeSet, where it selects an embedded codeset.
        /// </summary>
        private void ModelHandler(IHttpCwsRequest request, IHttpCwsResponse response)
        {
            if (request.HttpMethod == HttpCwsResources.GET)
            {
                var brand = request.match.Groups["BRAND"].Value;
                var type = request.match.Groups["TYPE"].Value;

                if (_uploadedBrand != null)
                {
                    if (brand == _uploadedBrand.BrandLabel)
                    {
                        var models = new List<Model>();
                        models.Add(new Model
                        {
                            Name = _uploadedBrand.Model,
                            Brand = _uploadedBrand.Brand,
                            Type = _uploadedBrand.Type,
                            Notes = "This is a Custom Uploaded Codeset",
                        });
                        response.SetStatusCode(200);
                        response.SetContentType(HttpCwsResources.ContentTypeJson);
                        response.SetContent(JsonConvert.SerializeObject(new JsendResponse
                        {
                            Status = ApiStatus.Ok,
                            Data = models
                        }, Formatting.Indented));
                        return;
                    }
                }

                if (brand.Contains("SELLEVAN"))
                {
                    IList<Model> models = new List<Model>();
                    models.Insert(0, new Model
                    {
                        Brand = brand,
                        Type = "TV",
                        Id = brand,
                        Name = brand
                    });
                    response.SetStatusCode(200);
                    response.SetContentType(HttpCwsResources.ContentTypeJson);
                    response.SetContent(JsonConvert.SerializeObject(new JsendResponse
                    {
                        Status = ApiStatus.Ok,
                        Data = models
                    }, Formatting.Indented));
                    return;
                }

                IrDBresponsive = _cacheCloud.CheckIsServerOnline().Result;
                if (IrDBresponsive)
                {
                    IList<Model> models = new List<Model>();
                    try
                    {
                        // The type segment is passed to the database exactly as it appears in the
                        // route.
                        models = _cacheCloud.GetModels(brand, type).Result;
                        response.SetStatusCode(200);
                        response.SetContentType(HttpCwsResources.ContentTypeJson);
                        response.SetContent(JsonConvert.SerializeObject(new JsendResponse
                        {
                            Status = ApiStatus.Ok,
                            Data = models
                        }, Formatting.Indented));
                    }
                    catch (Exception)
                    {
                        _log.Event(LogEventLevel.Information, "IrDB Is not Responding Type!");
                        response.SetStatusCode(200);
                        response.SetContentType(HttpCwsResources.ContentTypeJson);
                        response.SetContent(JsonConvert.SerializeObject(new JsendResponse
                        {
                            Status = ApiStatus.Success,
                            Data = "IrDB Type Requested and IrDB not responding"
                        }, Formatting.Indented));
                    }
                }
                else
                {
                    response.SetStatusCode(200);
                    response.SetContentType(HttpCwsResources.ContentTypeJson);
                    _log.Event(LogEventLevel.Information, "IrDB Is not Responding Type!");
                    response.SetContent(JsonConvert.SerializeObject(new JsendResponse
                    {
                        Status = ApiStatus.Success,
                        Data = "IrDB Type Requested and IrDB not responding"
                    }, Formatting.Indented));
                }
            }
            else
            {
                response.UnsupportedMethodError(request.HttpMethod);
            }
            
        }

        //Used for the Configurator Test Codeset Page
        private void GetTestCodeSet(IHttpCwsRequest request, IHttpCwsResponse response)
        {
            // Builds a fresh test command from the chosen codeset and returns it. CUSTOM reads the
            // uploaded codeset, so with nothing uploaded it throws and the handler fails. Codes
            // containing the built-in marker preceded by a colon and a space load an embedded
            // file, and any other code is fetched online.
            if (request.HttpMethod == HttpCwsResources.GET)
            {
                var code = request.match.Groups["CODE"].Value;
                _log.Event(LogEventLevel.Verbose,"Code is "+code);
                if (code == "CUSTOM")
                {
                    _deviceCodeSetTesting = _uploadedBrand.codeset;
                }
                else
                {
                    if (code.Contains(": SELLEVAN"))
                    {
                        
                        _deviceCodeSetTesting = GetCachedCodeSet(code);
                    }
                    else
                    {
                         _deviceCodeSetTesting = GetCodeSet(code);
                    }
                }


                // The previous test command set is discarded, so event ids from an earlier load no
                // longer resolve in PlayTestEvent.
                _testCodeSet = new DriverCommands(_log);
                _testCodeSet.CommandList.Add(new SystemFunction("TEST", 1, null));
                var testCommand = _testCodeSet.CommandList.FirstOrDefault(x => x.Name == "TEST");

                // Small sets get every function. For example, an embedded set of 8 codes yields 8
                // test events, while an online set of 200 yields at most the five named power and
                // volume functions, and fewer if some are absent.
                if (_deviceCodeSetTesting.Count < 10)
                //  For SELLEVAN level codesets add in all functions to be played
                {
                    foreach (var deviceCode in _deviceCodeSetTesting)
                    {
                        AddEventtoCommand(testCommand, deviceCode);
                    }
                }
                else
                {
                    // Or Else if its prod Codeset we should test only Power options
                    AddEventtoCommand(testCommand, "POWER ON", _deviceCodeSetTesting);
                    AddEventtoCommand(testCommand, "POWER OFF", _deviceCodeSetTesting);
                    AddEventtoCommand(testCommand, "POWER TOGGLE", _deviceCodeSetTesting);
                    AddEventtoCommand(testCommand, "VOLUME UP", _deviceCodeSetTesting);
                    AddEventtoCommand(testCommand, "VOLUME DOWN", _deviceCodeSetTesting);
                }


                _log.Event(LogEventLevel.Verbose,"Setup Test Commands for "+code);
                // Only logs; nothing depends on whether a POWER ON entry exists.
                if (_deviceCodeSetTesting.Any(x => x.Function == "POWER ON"))
                {
                    _log.Event(LogEventLevel.Verbose, "Codeset Has Poweron!!");

                }


                response.SetStatusCode(200);
                response.SetContentType(HttpCwsResources.ContentTypeJson);
                response.SetContent(JsonConvert.SerializeObject(new JsendResponse
                {
                    Status = ApiStatus.Ok,
                    Data = _testCodeSet
                }, Formatting.Indented));
            }
            else
            {
                response.UnsupportedMethodError(request.HttpMethod);
            }
        }
        /// <summary>
        /// Loads an embedded codeset whose resource name is the code with colons and spaces
        /// removed. For example, "Brand: TAG" becomes Brand TAG with no separators, followed by
        /// .json, under the Commands folder. A load failure is written to the console and an empty
        /// list is returned, so callers get an empty list rather than null.
        /// </summary>
        IList<Code> GetCachedCodeSet(string code)
        {

            _log.Event(LogEventLevel.Information, "Loading Offline Codeset for "+code+ " Functions.");
            var json_ircodes = new List<Code>();

            var codeSetName = code.Replace(":", "").Replace(" ", "");
            _log.Event(LogEventLevel.Information, "Loading Offline Codeset for " + codeSetName + ".json Functions.");

            try
            {
                json_ircodes =  EmbeddedResources.ConvertJson<List<Code>>(Assembly.GetExecutingAssembly(),  "GlobalCacheConfigurator.Commands." + codeSetName + ".json");
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }

            _log.Event(LogEventLevel.Verbose, string.Format("Loaded Offline Codeset {0} Functions.",json_ircodes.Count));
            return json_ircodes;
        }

        /// <summary>
        /// Finds the first entry whose function name matches exactly; when none matches, nothing is
        /// added.
        /// </summary>
        private void AddEventtoCommand(SystemFunction testCommand, string command,
            IList<Code> deviceCodeSet)
        {
            var code = deviceCodeSet.FirstOrDefault(x => x.Function == command);
            AddEventtoCommand(testCommand,code);
        }

        /// <summary>
        /// Copies the two codes into a new event with a fresh id. The repeat count comes from the
        /// IR data and falls back to 0.
        /// </summary>
        private void AddEventtoCommand(SystemFunction testCommand, Code code)
        {
            if (code != null)
            {
                var irData = new IrData
                {
                    Code1 = code.Code1,
                    Code2 = code.Code2,
                };

                testCommand.AddEvent(new FunctionEvent
                {
                    Id = Guid.NewGuid().ToString(),
                    IrFunction = code.Function,
                    data = irData,
                    Repeat = GetRepeatFromIrData(irData)
                });
            }
        }

        /// <summary>
        /// Applies the selected codeset and assigns a matching function from it to each command
        /// </summary>
        /// <param name="request"></param>
        /// <param name="response"></param>
        private void SetCodeSet(IHttpCwsRequest request, IHttpCwsResponse response)
        {
            // Applies a codeset and rebuilds every command's events from it. The labels are stored
            // and announced before the codeset is loaded, so they change even if loading fails.
            // All existing events are cleared, then each command takes the first codeset entry its
            // PossibleMatch accepts, and the result is saved to the config file.
            if (request.HttpMethod == HttpCwsResources.POST)
            {
                var code = request.match.Groups["CODE"].Value;
                var make = request.match.Groups["MAKE"].Value;
                var type = request.match.Groups["TYPE"].Value;
                var model = request.match.Groups["MODEL"].Value;
                
                _currentMake = make;
                _currentType = type;
                _currentModel = model;
                OnSetupEvent();
                if (code == "CUSTOM")
                {
                    if (_uploadedBrand==null)
                    {
                        
                        response.SetStatusCode(200);
                        response.SetContentType(HttpCwsResources.ContentTypeJson);
                        response.SetContent(JsonConvert.SerializeObject(new JsendResponse
                        {
                            Status = ApiStatus.Ok,
                            Data = "Custom Codeset is Null you Must upload a Codeset Before applying it"
                        }, Formatting.Indented));
                        return;
                    }
                    else
                    {
                        // ToList makes a copy, so the Delay entry inserted below does not end up
                        // in the uploaded codeset.
                        _codeSet = _uploadedBrand.codeset?.ToList();
                    }
                }
                else
                {
                    if (code.Contains(": SELLEVAN"))
                    {
                        _codeSet = GetCachedCodeSet(code);
                    }
                    else
                    {
                        _codeSet = GetCodeSet(code);
                    }
                }

                // Only a null result stops here. An empty list from a failed embedded load passes
                // and simply leaves every command without events.
                if (_codeSet == null)
                {
                    response.SetStatusCode(200);
                    response.SetContentType(HttpCwsResources.ContentTypeJson);
                    response.SetContent(JsonConvert.SerializeObject(new JsendResponse
                    {
                        Status = ApiStatus.Success,
                        Data = "Error Getting Codeset From Online Database"
                    }, Formatting.Indented));
                    return;
                }

                // Delay entry with an empty first code and the selected code as its set id. Being
                // first, it is the first candidate in the matching loop and the first item in the
                // response and in GetCodes. Each apply loads a fresh list, so only one Delay entry
                // is added per apply.
                var delay = new Code
                {
                    Function = "Delay",
                    Code1 = "",
                    SetId = code,
                };

                _codeSet.Insert(0, delay);

                // Now recreate the commands and populate the Events for the Driver object 
                // The idea is to be able to reattach another codeset to the device without disrupting any work...

                _commands.clearEvents();
               _log.Event(LogEventLevel.Verbose,"Cleared Command List of events.");

                // For example, with a codeset of Delay, POWER ON and POWER OFF, a command whose
                // PossibleMatch accepts POWER ON gets exactly one event for POWER ON. The break
                // stops the search at the first match and also after a failed add.
                foreach (var mastercommand in _commands.CommandList)
                {
                    foreach (var c in _codeSet)
                    {
                        if (mastercommand.PossibleMatch(c.Function))
                        {
                            try
                            {
                                var data = new IrData
                                {
                                    Code1 = c.Code1,
                                    Code2 = c.Code2
                                };
                                _commands.AddEvent(mastercommand , new FunctionEvent
                                {
                                    Id = Guid.NewGuid().ToString(),
                                    IrFunction = c.Function,
                                    data = data,
                                    Repeat = GetRepeatFromIrData(data)
                                });
                                break;
                            }
                            catch (Exception ex)
                            {
                                _log.Exception(ex,"Error Adding Event In POST SerCodeSet ");
                                break;
                            }
                        }
                    }
                }

                // Commands that matched nothing keep an empty event list; they are only logged.
                foreach (var mastercommand in _commands.CommandList)
                {
                    if (mastercommand.Events.Count == 0)
                    {
                        _log.Event(LogEventLevel.Verbose,mastercommand.Name+" Nothing Assigned !!");
                    }
                }

                // The save is not caught here, so a write failure throws out of this handler.
                TrySaveConfigToFile();

                // Now We have Attempted to go through adding Events for as many commands as possible

                var codeSetResult = _codeSet.Select(codes => new CodeViewModel {SetId = codes.SetId, Function = codes.Function}).ToList();
                response.SetStatusCode(200);
                response.SetContentType(HttpCwsResources.ContentTypeJson);
                response.SetContent(JsonConvert.SerializeObject(new JsendResponse
                {
                    Status = ApiStatus.Ok,
                    Data = codeSetResult
                }, Formatting.Indented));
            }
            else
            {
                response.UnsupportedMethodError(request.HttpMethod);
            }
        }

       

        //This Makes Sure that the CodeSet is complete
        private IList<Code> GetCodeSet(string code)
        {
            // Fetches the API key synchronously, then the full codeset for the code, and returns
            // the second item of the result pair. Exceptions from either call propagate to the
            // caller.
            var authKey = AsyncHelper.RunSync(auth.GetApiKeyAsync);

            var codeset = _cacheCloud.GetFullCodeset(code,"direct","", _sandbox, true, authKey).GetAwaiter().GetResult();



            return codeset.Item2;
        }

        /// <summary>
        /// Fetches the function list of a codeset, then fetches the codes of up to five fixed power
        /// and volume functions, one request each. The results come back in the order of these
        /// calls, and functions missing from the list are skipped.
        /// </summary>
        private async Task<IList<Code>> GetTestCodeSetInduvidual(string code)
        {
            var resultList = new List<Code>();
            var functions = await _cacheCloud.GetFunctionsOfCodeset(code);
            var authKey = AsyncHelper.RunSync(auth.GetApiKeyAsync);

            await AddCodeIfExsists(code, functions, "POWER ON", resultList, authKey);
            await AddCodeIfExsists(code, functions, "POWER OFF", resultList, authKey);
            await AddCodeIfExsists(code, functions, "POWER TOGGLE", resultList, authKey);
            await AddCodeIfExsists(code, functions, "VOLUME UP", resultList, authKey);
            await AddCodeIfExsists(code, functions, "VOLUME DOWN", resultList, authKey);
            return resultList;

        }
        /// <summary>
        /// Requests a code only when the function list names it, so absent functions cost no
        /// request.
        /// </summary>
        private async Task AddCodeIfExsists(string code, IList<IrFunction> functions, string functionName, List<Code> result, string authKey)
        {
            if (functions.Any(x => x.FunctionName == functionName))
            {
                var post_ircode = await _cacheCloud.GetCodeOfFunction(code, functionName, "direct", "", _sandbox, authKey);
                result.Add(post_ircode.Item2);

            }
        }

        /// <summary>
        /// Turns the IR data's repeat value into an int. For example, "3" gives 3, while "abc" or a
        /// value beyond the int range is logged and gives 0. Other exception types are not caught
        /// here.
        /// </summary>
        private int GetRepeatFromIrData(IrData irData)
        {
            try
            {
                return Convert.ToInt32(irData.repeats);
            }
            catch (FormatException)
            {
                _log.Event(LogEventLevel.Information, $"Error: The repeat value is not a valid integer.");
            }
            catch (OverflowException)
            {
                _log.Event(LogEventLevel.Information, $"Error: The The repeat value is too large or too small to fit in an integer.");
            }

            return 0;
        }

        

        #region SampleUpload

        // Hit /sample route
        // gives json object of sample object.
        // from web interface select file-upload the sample codeset object. (Can Auto from /sample?)
        // From Web Interface Submit to the upload path
        // Uses these objects to create the brand, makes the Makecodeset...

        /// <summary>
        /// Entry Point Will Handle a blank file at first then will return a sample file of data for the user to base there upload on
        /// </summary>
        private void SampleCodeSet(IHttpCwsRequest request, IHttpCwsResponse response)
        {
            // Returns a sample upload with type TV, two codes and the brand CustomBrand, as a
            // template for the upload format. The hex code fields are cleared, so only the send
            // strings remain in the sample.
            if (request.HttpMethod == HttpCwsResources.GET)
            {
                var codeObject = new CodeSetViewModel
                {
                    Type = "TV",
                    codeset = new List<Code>()
                };

                // Add a few Codes For use as a sample... be nice to have POWER OFF
                codeObject.codeset.Add(new Code
                {
                    Code1 = "sendir,1:1,1,43000,1,1,172,172,22,22,22,22,22,22,22,22,22,22,22,22,22,22,22,22,22,22,22,22,22,22,22,22,22,22,22,22,22,22,22,22,22,22,22,22,22,22,22,22,22,1820" ,
                    Function =  "POWER ON",
                    
                });

                codeObject.codeset.Add(new Code
                {
                    Code1 = "sendir,1:1,1,43000,1,1,172,172,22,22,22,22,22,22,22,22,22,22,22,22,22,22,22,22,22,22,22,22,22,22,22,22,22,22,22,22,22,22,22,22,22,22,22,22,22,22,22,22,22,1820",
                    Function = "POWER OFF"
                });

                // If Theses Files has HexCodes in then
                // Cleaning these codes and removing any irclientcode at the same time.
                foreach (var post_Code in codeObject.codeset)
                {
                    // Both hex fields are set to empty, so the sample shows them without values.
                    post_Code.HexCode1 = string.Empty;
                    post_Code.HexCode2 = string.Empty;
                }

                // This is the name for the upload library info?
                codeObject.Brand = "CustomBrand";

                // Output the sample codeset object
                response.SetStatusCode(200);
                response.SetContentType(HttpCwsResources.ContentTypeJson);
                response.SetContent(JsonConvert.SerializeObject(new JsendResponse
                {
                    Status = ApiStatus.Ok,
                    Data = codeObject
                }, Formatting.Indented));
            }
            else
            {
                response.UnsupportedMethodError(request.HttpMethod);
            }
        }

        /// <summary>
        /// Entry Point to Handle the Upload of a File or Object / Json
        /// Sets the Select as a CUSTOM Which Flows through to the Post
        /// </summary>
        private void UploadCodeSet(IHttpCwsRequest request, IHttpCwsResponse response)
        {
            // Replaces the uploaded custom codeset with the posted one and clears the events of
            // every command. The applied codeset stays as it was until SetCodeSet is called with
            // CUSTOM. Nothing is saved here, and a body that deserializes to null clears the
            // custom brand.
            if (request.HttpMethod == HttpCwsResources.POST)
            {
                var postdata = request.GetContents();
                _uploadedBrand = JsonConvert.DeserializeObject<CodeSetViewModel>(postdata);
                _commands.clearEvents();
                _log.Event(LogEventLevel.Verbose,"Cleared Command List of events.");
                response.SetStatusCode(200);
                response.SetContentType(HttpCwsResources.ContentTypeJson);
                response.SetContent(JsonConvert.SerializeObject(new JsendResponse
                {
                    Status = ApiStatus.Ok,
                    Data = _uploadedBrand
                }, Formatting.Indented));
            }
            else
            {
                response.UnsupportedMethodError(request.HttpMethod);
            }
        }

        /// <summary>
        /// Entrypoint to allow the UI to print the codes that exsist in the nbase codeset
        /// Thsi is used to automatically pre populate the commands as well as vaidate codeset
        /// </summary>
        private void GetCodes(IHttpCwsRequest request, IHttpCwsResponse response)
        {
            // Lists the set ids and function names of the applied codeset. Before any codeset is
            // applied the data is null.
            if (request.HttpMethod == HttpCwsResources.GET)
            {
                var codeSetResult = _codeSet?.Select(code => new CodeViewModel
                {
                    SetId = code.SetId, Function = code.Function
                }).ToList();
                response.SetStatusCode(200);
                response.SetContentType(HttpCwsResources.ContentTypeJson);
                response.SetContent(JsonConvert.SerializeObject(new JsendResponse
                {
                    Status = ApiStatus.Ok,
                    Data = codeSetResult
                }, Formatting.Indented));
            }
            else
            {
                response.UnsupportedMethodError(request.HttpMethod);
            }
        }

        #endregion

        #region ProgramableControl_Commands

        /// <summary>
        /// This will try to match given command from the user
        /// </summary>
        /// <param name="command">The Command to Try</param>
        /// <returns>if the Command has been run</returns>
        public bool AttemptCommand(string command)
        {
            // Runs every command that PossibleMatch accepts, in list order, so one input can run
            // several commands. The input is materialized to an array first, so matching happens
            // only once.
            var commandset = _commands.CommandList.Where(x => x.PossibleMatch(command));
            var systemFunctions = commandset as SystemFunction[] ?? commandset.ToArray();
            if (systemFunctions.Any())
            {
                SendSequence(systemFunctions);
                return true;
            }

            return false;
        }

        private void SendSequence(IEnumerable<SystemFunction> commandset)
        {
            foreach (var systemFunction in commandset)
                systemFunction.Run(ActiveDevice);
        }

        /// <summary>
        /// Runs only the first command whose name matches exactly. An unknown name does nothing,
        /// and errors are logged rather than thrown.
        /// </summary>
        public void RunCommand(string selectName)
        {
            try
            {
                var command = _commands.CommandList.FirstOrDefault(x => x.Name == selectName);
                command?.Run(ActiveDevice);
            }
            catch (Exception e)
            {
                _log.Exception(e,"Task RunCommand Error");
            }
        }

        /// <summary>
        /// Dials a channel digit by digit through specially named commands. For example, "12" runs
        /// Before, then the command for 1, Between, the command for 2, Between again and then
        /// After. Between follows every digit, including the last one. Any of these commands that
        /// is missing is skipped.
        /// </summary>
        public void SetChannel(string channelString)
        {
            // A null string makes Regex.IsMatch throw before the try is reached. A non-numeric
            // string is only logged.
            if (IsNumeric(channelString))
            {
                // Each character becomes its own number, so "105" gives 1, 0 and 5, never 105.
                List<int> numbers = SplitIntoNumbers(channelString);

                _log.Event(LogEventLevel.Information,"Valid numeric input:");

                try
                {
                    var before = _commands.CommandList.FirstOrDefault(x => x.Name == "SetChannel: Before");
                    before?.Run(ActiveDevice);

                    foreach (var number in numbers)
                    {
                        var numberCommand = _commands.CommandList.FirstOrDefault(t => t.Name == "SetChannel: " + number);
                        numberCommand?.Run(ActiveDevice);

                        var between = _commands.CommandList.FirstOrDefault(x => x.Name == "SetChannel: Between");
                        if (between != null && between.Events != null) between.Run(ActiveDevice);
                    }

                    var after = _commands.CommandList.FirstOrDefault(x => x.Name == "SetChannel: After");
                    after?.Run(ActiveDevice);
                }
                catch (Exception e)
                {
                    _log.Exception(e,"Error in Set Channel String");
                }
            }
            else
            {
                _log.Event(LogEventLevel.Information,"Channel String is not a valid numeric string.");
            }
        }

        /// <summary>
        /// Accepts one or more digits and nothing else. An empty string fails.
        /// </summary>
        private static bool IsNumeric(string input)
        {
            return Regex.IsMatch(input, @"^\d+$");
        }

        private static List<int> SplitIntoNumbers(string input)
        {
            List<int> numbers = new List<int>();

            foreach (char c in input)
            {
                int number = int.Parse(c.ToString());
                numbers.Add(number);
            }

            return numbers;
        }

        /// <summary>
        /// Requires an active device; with none set this throws.
        /// </summary>
        public void StopSend()
        {
            ActiveDevice.StopSend();
        }

        #endregion

        #region Special Characters Escaping

        /// <summary>
        /// Builds one alternation of all escaped keys, so each special character is replaced in a
        /// single pass. For example, "A/B" becomes "AxfslxB". Null input returns null.
        /// </summary>
        public static string EscapeSpecialCharacters(string input)
        {
            string pattern = string.Join("|", specialChars.Keys.Select(Regex.Escape));
            return input != null ? Regex.Replace(input, pattern, match => specialChars[match.Value]) : null;
        }

        /// <summary>
        /// Reverses the escaping by replacing each token with its key, in the dictionary's order.
        /// For example, "AxfslxB" becomes "A/B". Any text that happens to contain a token is
        /// converted as well.
        /// </summary>
        public static string ReplaceSpecialCharacters(string input)
        {
            if (input == null)
                return input;
            foreach (var kvp in specialChars)
            {
                input = input.Replace(kvp.Value, kvp.Key);
            }
            return input;
        }
        #endregion

        #region Events and Event Invokers

        /// <summary>
        /// Raised for every change the command list reports, re-sent with this object as the
        /// sender.
        /// </summary>
        public event EventHandler<CommandEventArgs> CommandEvent;
        /// <summary>
        /// Raised with unescaped make, type and model when the labels change or GetInfo replays
        /// them.
        /// </summary>
        public event EventHandler<ConfiguratorEventArgs> SetupEvent;
        public event EventHandler<DeviceEventArgs> DeviceEvent;
        /// <summary>
        /// Carries only the online flag. It fires with false before a device is replaced and with
        /// the new device's state afterwards.
        /// </summary>
        public event EventHandler<DeviceConnectionEventArgs> ConnectedEvent;

        private void CommandsOnCommandEventListChanged(object sender, CommandEventArgs e)
        {
            CommandEvent?.Invoke(this, e);
        }
        /// <summary>
        /// Wraps the active device and the unescaped labels into a view model for subscribers.
        /// </summary>
        protected virtual void OnDeviceEvent()
        {
            DeviceEvent?.Invoke(this, new DeviceEventArgs() {CurrentDevice =  new GlobalCacheDeviceInfoViewModel(ActiveDevice, ReplaceSpecialCharacters(_currentMake), ReplaceSpecialCharacters(_currentType), ReplaceSpecialCharacters(_currentModel)) });
        }
        protected virtual void OnConnectionStateChange(bool onlinestate)
        {
            
            ConnectedEvent?.Invoke(this, new DeviceConnectionEventArgs { Online = onlinestate });
        }

        #endregion

        /// <summary>
        /// Static, so config writes from all instances in the process are serialized.
        /// </summary>
        private static readonly object FileLock = new object();
        /// <summary>
        /// Null until a restore, a POST to currentdevice or a POST to newdevice assigns it. Several
        /// play and control paths assume it is set.
        /// </summary>
        private GlobalCacheActiveDevice ActiveDevice { get; set; }

        /// <summary>
        /// Result of the latest online check or brand fetch. It is overwritten on every brand, type
        /// or model request.
        /// </summary>
        private bool IrDBresponsive;

    }
}
