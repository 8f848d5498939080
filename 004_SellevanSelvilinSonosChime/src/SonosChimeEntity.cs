/*
 * Runs a Crestron driver entity that plays chimes on Sonos players. It offers programmable
 * trigger, stop and volume commands, publishes online, ready and status properties, and implements
 * IChimeConfig so that the setup web APIs on a shared CWS controller can read and change presets,
 * custom audio and the Sonos authorization. The constructor claims an instance id for this
 * process, loads the stored settings, builds the Sonos, catalogue, custom-audio and player
 * clients, registers the web APIs, and starts background tasks that restore the Sonos connection
 * and the licence. The one loaded settings object is the shared state: each change to auth,
 * volume, presets, custom audio or licence key is written back through the store, and the UI
 * definition file is rebuilt when presets or auth change. Wizard saves go through
 * ApplyConfigurationItems, which validates the licence page and the Sonos page, and playback is
 * refused while unlicensed.
 */
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;
using Crestron.SimplSharp;
using Sellevan.Selvilin.SonosChime.Cws;
using Sellevan.Selvilin.SonosChime.Licensing;
using Sellevan.Selvilin.SonosChime.Settings;
using Sellevan.Selvilin.SonosChime.Startup;
using Sellevan.Selvilin.SonosChime.Ui;
using Sellevan.Crestron.Cws;
using Sellevan.SonosChime.Hardware;
using Sellevan.SonosChime.Hardware.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Sellevan.Logging.Abstractions;

namespace Sellevan.Selvilin.SonosChime
{
    /// <summary>
    /// The entity model reads the attributes on this class's members, and ChimeConfigApi is handed
    /// this same instance as its IChimeConfig, so both paths act on the same settings and clients.
    /// </summary>
    public class SonosChimeEntity : ReflectedAttributeDriverEntity, Cws.IChimeConfig
    {
        /// <summary>
        /// Used only by PersistentLog, to mark the notices it writes to the processor's error log.
        /// </summary>
        private const string LogPrefix = "[SonosChime] ";
        /// <summary>
        /// Keys the driver log, the settings store, the licence manager and the product wrapper.
        /// ClaimInstanceId writes the same text as literals, so changing this value does not change
        /// the instance ids.
        /// </summary>
        private const string ProductId = "CHSONOSCHIME";
        /// <summary>
        /// Sets the upper bound in the TriggerChime and StopChime parameter metadata, and is the
        /// preset number used by PlayChime10 and StopChime10.
        /// </summary>
        private const int PresetCount = 10;
        /// <summary>
        /// Shown in the wizard's status field whenever no licence status has been published yet.
        /// </summary>
        private const string LicenceStatusPlaceholder = "Licence claim complete — press Next.";

        // Console log until the constructor replaces it with the driver log for this instance.
        private ILog _log = new CrestronConsoleLog();

        /// <summary>
        /// Loads and saves the whole settings object; every mutation below is followed by a Save of
        /// the full object.
        /// </summary>
        private readonly SettingsStore _store;
        /// <summary>
        /// Loaded once in the constructor and then changed in place by command handlers, web API
        /// calls and background tasks, with no copy taken.
        /// </summary>
        private readonly DriverSettings _settings;
        /// <summary>
        /// Its AuthStateChanged event feeds OnAuthStateChanged, which is how new tokens reach the
        /// stored settings.
        /// </summary>
        private readonly SonosChimeClient _sonos;
        /// <summary>
        /// Given ResolveCustomAudioUrl, so chime ids the catalogue does not know can be mapped to
        /// this profile's stored custom audio.
        /// </summary>
        private readonly ChimeCatalogue _catalogue;
        private readonly CustomAudioClient _customAudio;
        /// <summary>
        /// Its Volume is kept equal to the stored volume, at construction and in SetDefaultVolume.
        /// </summary>
        private readonly ChimePlayer _player;
        /// <summary>
        /// Shared by all four web APIs and the product wrapper; started at the end of the API
        /// registrations and stopped in Dispose.
        /// </summary>
        private readonly CwsController _cws;
        private readonly ChimeCwsApi _api;
        private readonly ChimeConfigApi _configApi;
        private readonly LegacyChimeApi _legacyApi;
        private readonly DiagApi _diagApi;
        private readonly LicenceManager _licence;
        private readonly ProductWrapperManager _productWrapper;
        /// <summary>
        /// Location of uidefinitions.xml; RefreshUi rewrites it and republishes its contents.
        /// </summary>
        private readonly string _uiFilePath;

        /// <summary>
        /// Backing field for ChimeStatus; written directly only in the constructor.
        /// </summary>
        private string _status;
        /// <summary>
        /// The last status published by PublishLicenceStatus, kept so each wizard save can push it
        /// again; null until the first publish.
        /// </summary>
        private string _licenceStatus;
        /// <summary>
        /// The key that last passed ValidateLicence, or null after a failed check. Finish skips the
        /// re-check only when the entered key matches it exactly and the licence is still active.
        /// </summary>
        private string _validatedLicenceKey;

        /// <summary>
        /// The order of steps matters: the instance id is needed by the log, the settings store,
        /// the redirect URI and the CWS controller, and the settings must be loaded before the
        /// player and the UI are built.
        /// </summary>
        public SonosChimeEntity(DriverControllerCreationArgs args, DriverImplementationResources resources)
            : base("$root")
        {
            // Sets the backing field rather than the ChimeStatus property, so no change
            // notification is raised while the entity is still being built.
            _status = "Starting up";

            string diagnostics;
            // Claimed first because the driver log, the settings file, the Sonos redirect URI and
            // the CWS routes are all keyed by this id.
            InstanceId = ClaimInstanceId(args, out diagnostics);

            _log = DriverLog.Create(ProductId, InstanceId);
            Log("Entity constructing. " + diagnostics);

            // Created before any wizard publishing happens, because PushLicenceStatus,
            // PublishAppUrls and the other publishers call NotifyValuesChanged on this controller.
            ConfigurationController = new DelegateDataDrivenConfigurationController(
                DataDrivenConfigurationControllerArgs.FromResources(args, resources, "$root"),
                ApplyConfigurationItems);

            _store = new SettingsStore(ProductId, InstanceId);
            _settings = _store.Load();

            // The redirect URI is derived from the instance id, so each instance in the process
            // gets its own authorization callback.
            _sonos = new SonosChimeClient(
                clientId: "YOUR_SONOS_CLIENT_ID",
                clientSecret: "YOUR_SONOS_CLIENT_SECRET",
                redirectUri: SonosCredentials.RedirectUri(InstanceId),
                log: Log);

            // An environment variable, when set, replaces the default catalogue base address.
            _catalogue = new ChimeCatalogue(
                baseUrl: Environment.GetEnvironmentVariable("SELLEVAN_CATALOGUE_URL") ?? "https://catalogue.vendor.example/",
                apiKey: "YOUR_CHIME_CATALOGUE_API_KEY",
                log: Log,
                resolveCustomAudio: ResolveCustomAudioUrl);

            // An environment variable, when set, replaces the default custom-audio base address.
            _customAudio = new CustomAudioClient(
                baseUrl: Environment.GetEnvironmentVariable("SELLEVAN_AUDIO_URL") ?? "https://audio.vendor.example/",
                functionKey: "YOUR_CUSTOM_AUDIO_API_KEY",
                log: Log);

            // Starts with the stored volume, so a restart keeps the last level set by ChimeLevel
            // or SetDefaultVolume.
            _player = new ChimePlayer(_sonos, _catalogue, Log)
            {
                Volume = _settings.Volume
            };

            // Subscribed before the background restore starts, so any auth state the restore
            // produces is saved to the settings and changes the online indicators.
            _sonos.AuthStateChanged += OnAuthStateChanged;

            // The directory is created here if missing. RefreshUi then writes the definition
            // before the uiDefinition property is registered with the same path.
            _uiFilePath = ResolveUiFilePath(args);
            RefreshUi();

            // The standard extension:uiDefinition / extension:doCommand machinery.
            AddProperty(this, "extension:uiDefinition", new UiDefinitionProperty(_uiFilePath, resources.InitLogger));
            // Both extension executors look commands up through GetCommand and log through the
            // driver resources' logger.
            AddCommand(this, "extension:doCommand", new ExtensionDoCommandExecutor(GetCommand, resources.Logger));
            AddCommand(this, "extension:setPropertyValue", new ExtensionSetPropertyValueExecutor(GetCommand, resources.Logger));

            // The controller is keyed by the instance id, which keeps two instances' routes apart.
            _cws = new CwsController(InstanceId, _log.ForContext("Cws"));
            // Authorization requests from the web API reach the Sonos client only through these
            // three delegates.
            _api = new ChimeCwsApi(_cws, GetAuthStatus, SubmitAuthCodeAsync, DisconnectSonos);
            _configApi = new ChimeConfigApi(_cws, this);
            // The lambda reads _settings.Presets at each call, so it sees the new list that
            // SavePresets assigns.
            _legacyApi = new LegacyChimeApi(() => _settings.Presets, PlayPresetAsync);
            _legacyApi.RegisterOn(_cws);
            _diagApi = new DiagApi(_cws, BuildDiagInfo);
            // Started after all three APIs have registered their routes on the controller.
            _cws.Start();

            _licence = new LicenceManager(ProductId, _log.ForContext("Licence"));
            // Each licensing change pushes the active key back into the wizard's key field.
            _licence.LicensingChanged += OnLicensingChanged;
            _productWrapper = new ProductWrapperManager(
                log: _log.ForContext("ProductWrapper"),
                productId: ProductId,
                instanceId: InstanceId,
                cwsController: _cws);

            // These run on their own threads so the constructor does not wait on the network.
            Task.Run(() => Safely("deploy the setup app", ChimeAppDeployer.Deploy));
            // Both restores run concurrently and in no fixed order; each one updates the status
            // and the wizard by itself.
            Task.Run(() => SafelyAsync("restore the Sonos connection", RestoreAuthorizationAsync));
            Task.Run(() => SafelyAsync("restore the licence", RestoreLicenceAsync));
        }

        // Background steps log their failures instead of leaving them unobserved.
        private void Safely(string what, Action action)
        {
            try { action(); }
            catch (Exception ex) { Log("Could not " + what + ": " + ex.GetBaseException().Message); }
        }

        /// <summary>
        /// The action is awaited inside the try, so exceptions thrown after its first await are
        /// caught and logged as well.
        /// </summary>
        private async Task SafelyAsync(string what, Func<Task> action)
        {
            try { await action(); }
            catch (Exception ex) { Log("Could not " + what + ": " + ex.GetBaseException().Message); }
        }

        /// <summary>
        /// Assigned once in the constructor; Dispose removes it from ClaimedInstanceIds.
        /// </summary>
        private string InstanceId { get; set; }

        // Every instance id claimed by a driver in this process, so a second instance can tell that
        // its own id is already taken.
        private static readonly HashSet<string> ClaimedInstanceIds =
            new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Resolves this instance's id from the room id and the sanitised driver id, and guarantees that
        /// two drivers loaded into the same process are not handed the same one: a taken id is suffixed
        /// with a counter until it is unique. Claimed under a lock because instances may construct on
        /// different threads.
        /// </summary>
        private static string ClaimInstanceId(DriverControllerCreationArgs args, out string diagnostics)
        {
            try
            {
                var room = InitialParametersClass.RoomId + "_CHSONOSCHIME";
                // A null args or driver id yields null here, which selects the bare room id below.
                var device = SanitiseForRoute(args == null ? null : args.DriverId);

                var id = device == null ? room : room + "_" + device;

                lock (ClaimedInstanceIds)
                {
                    var candidate = id;
                    var suffix = 2;

                    // HashSet.Add returns false when the candidate is already present, so the loop
                    // tries suffixes 2, 3, and so on until one is free.
                    while (!ClaimedInstanceIds.Add(candidate))
                    {
                        candidate = id + "_" + suffix;
                        suffix++;
                    }

                    // Records the raw driver id, the id without the suffix and the id finally
                    // claimed, so clashes can be traced in the log.
                    diagnostics = "driverId='" + ((args == null ? null : args.DriverId) ?? "(null)") + "'"
                        + " legacy='" + room + "' claimed='" + candidate + "'"
                        + " (" + ClaimedInstanceIds.Count + " instance(s) in this process)";

                    return candidate;
                }
            }
            catch (Exception ex)
            {
                // Claiming the id isn't needed to start, so a failure here must not keep the driver
                // down. Fall back to a unique one
                var fallback = "CHSONOSCHIME_" + Guid.NewGuid().ToString("N").Substring(0, 8);
                diagnostics = "instance id claim FAILED (" + ex.GetBaseException().Message + ")"
                    + ", using fallback '" + fallback + "'";

                lock (ClaimedInstanceIds)
                {
                    // Recorded like a normal claim, so ReleaseInstanceId removes it the same way
                    // on Dispose.
                    ClaimedInstanceIds.Add(fallback);
                }

                return fallback;
            }
        }

        /// <summary>
        /// HashSet.Remove simply returns false for an id that is not present, so a repeated release
        /// does nothing.
        /// </summary>
        private void ReleaseInstanceId()
        {
            lock (ClaimedInstanceIds)
            {
                ClaimedInstanceIds.Remove(InstanceId);
            }
        }

        /// <summary>
        /// Keeps only what is safe inside a CWS mount route and a Sonos redirect URI: letters, digits
        /// and hyphens, at most sixteen of them. Returns null when nothing remains, which is how the
        /// caller knows to fall back to the bare room id.
        /// </summary>
        private static string SanitiseForRoute(string value)
        {
            if (String.IsNullOrEmpty(value))
            {
                return null;
            }

            var id = new System.Text.StringBuilder(value.Length);

            // Only ASCII letters, digits and '-' pass; other characters, including non-ASCII
            // letters, are dropped without any replacement.
            foreach (var c in value)
            {
                var digit = c >= '0' && c <= '9';
                var lower = c >= 'a' && c <= 'z';
                var upper = c >= 'A' && c <= 'Z';
                var dash = c == '-';

                if (digit || lower || upper || dash)
                {
                    id.Append(c);
                }

                // Checked after each append, so the result stops at sixteen kept characters; for
                // example "abc_def" gives "abcdef".
                if (id.Length == 16)
                {
                    break;
                }
            }

            // A value made entirely of dropped characters, such as "::/", gives null, the same as
            // empty input.
            return id.Length == 0 ? null : id.ToString();
        }

        internal DataDrivenConfigurationController ConfigurationController { get; private set; }

        /// <summary>
        /// Set by SetOnline together with readyIndicator:isReady, always to the same value.
        /// </summary>
        [EntityProperty(Id = "onlineIndicator:isOnline")]
        public bool OnlineIndicatorIsOnline { get; private set; }

        [EntityProperty(Id = "readyIndicator:isReady")]
        public bool ReadyIndicatorIsReady { get; private set; }

        [EntityProperty(Id = "chimeStatus")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string ChimeStatus
        {
            get { return _status; }
            // Raises a notification on every assignment, even when the text is unchanged. It is
            // assigned from command, web and background threads.
            private set
            {
                _status = value;
                NotifyPropertyChanged("chimeStatus", new DriverEntityValue(_status));
            }
        }

        [EntityCommand(Id = "TriggerChime")]
        [EntityCommandMetadata(Programmable = true)]
        public void TriggerChime([EntityParameter(RangeMinimum = 1, RangeMaximum = PresetCount)] long chimeNumber)
        {
            // Returns at once; the outcome appears only in ChimeStatus and the log.
            PlayPreset((int)chimeNumber);
        }

        [EntityCommand(Id = "StopChime")]
        [EntityCommandMetadata(Programmable = true)]
        public void StopChime([EntityParameter(RangeMinimum = 1, RangeMaximum = PresetCount)] long chimeNumber)
        {
            // Stops synchronously; a failure is only logged, and ChimeStatus is left as it was.
            var result = _player.Stop((int)chimeNumber);
            Log("StopChime " + chimeNumber + ": " + (result.Success ? "stopped" : result.Message));
        }

        [EntityCommand(Id = "ChimeLevel")]
        [EntityCommandMetadata(Programmable = true)]
        public void ChimeLevel([EntityParameter(RangeMinimum = 1, RangeMaximum = 100)] long volume)
        {
            // SetDefaultVolume clamps the value to 1-100 itself, whatever range the caller passes.
            SetDefaultVolume((int)volume);
        }

        /// <summary>
        /// The driver-wide chime volume, clamped to 1-100 and kept in the stored settings.
        /// </summary>
        public int GetDefaultVolume()
        {
            return _settings.Volume;
        }

        /// <summary>
        /// Clamps the value, pushes it to the player so the next chime uses it, then saves it; for
        /// example 150 becomes 100 and 0 becomes 1.
        /// </summary>
        public void SetDefaultVolume(int volume)
        {
            _settings.Volume = Clamp(volume);
            _player.Volume = _settings.Volume;
            _store.Save(_settings);
            Log("Default chime volume set to " + _settings.Volume + ".");
        }

        private static int Clamp(int volume)
        {
            if (volume < 1) return 1;
            if (volume > 100) return 100;
            return volume;
        }

        /// <summary>
        /// Fixed per-preset commands. The stop variants below call the player directly and, unlike
        /// StopChime, do not log the result.
        /// </summary>
        [EntityCommand(Id = "playChime_1")]
        public void PlayChime1() { PlayPreset(1); }
        [EntityCommand(Id = "playChime_2")]
        public void PlayChime2() { PlayPreset(2); }
        [EntityCommand(Id = "playChime_3")]
        public void PlayChime3() { PlayPreset(3); }
        [EntityCommand(Id = "playChime_4")]
        public void PlayChime4() { PlayPreset(4); }
        [EntityCommand(Id = "playChime_5")]
        public void PlayChime5() { PlayPreset(5); }
        [EntityCommand(Id = "playChime_6")]
        public void PlayChime6() { PlayPreset(6); }
        [EntityCommand(Id = "playChime_7")]
        public void PlayChime7() { PlayPreset(7); }
        [EntityCommand(Id = "playChime_8")]
        public void PlayChime8() { PlayPreset(8); }
        [EntityCommand(Id = "playChime_9")]
        public void PlayChime9() { PlayPreset(9); }
        [EntityCommand(Id = "playChime_10")]
        public void PlayChime10() { PlayPreset(PresetCount); }

        [EntityCommand(Id = "stopChime_1")]
        public void StopChime1() { _player.Stop(1); }
        [EntityCommand(Id = "stopChime_2")]
        public void StopChime2() { _player.Stop(2); }
        [EntityCommand(Id = "stopChime_3")]
        public void StopChime3() { _player.Stop(3); }
        [EntityCommand(Id = "stopChime_4")]
        public void StopChime4() { _player.Stop(4); }
        [EntityCommand(Id = "stopChime_5")]
        public void StopChime5() { _player.Stop(5); }
        [EntityCommand(Id = "stopChime_6")]
        public void StopChime6() { _player.Stop(6); }
        [EntityCommand(Id = "stopChime_7")]
        public void StopChime7() { _player.Stop(7); }
        [EntityCommand(Id = "stopChime_8")]
        public void StopChime8() { _player.Stop(8); }
        [EntityCommand(Id = "stopChime_9")]
        public void StopChime9() { _player.Stop(9); }
        [EntityCommand(Id = "stopChime_10")]
        public void StopChime10() { _player.Stop(PresetCount); }

        /// <summary>
        /// The ChimeResult is discarded here; LegacyChimeApi calls PlayPresetAsync directly when it
        /// needs the result.
        /// </summary>
        private void PlayPreset(int presetId)
        {
            // Offloaded so the Crestron command thread is not held for the duration of the Sonos commands
            Task.Run(() => PlayPresetAsync(presetId));
        }

        /// <summary>
        /// Checks the licence first, then looks up the preset, plays it, and reports the outcome
        /// through ChimeStatus, the log and the returned ChimeResult.
        /// </summary>
        private async Task<ChimeResult> PlayPresetAsync(int presetId)
        {
            if (!_licence.IsLicensed)
            {
                Log("Chime " + presetId + " blocked: the driver is not licensed.");
                ChimeStatus = "Not licensed";
                return ChimeResult.Fail("The Sonos Chime driver is not licensed.");
            }

            // Presets are matched by their Id rather than their position; if two share an Id, the
            // first one in the list wins.
            var preset = _settings.Presets.FirstOrDefault(candidate => candidate.Id == presetId);

            if (preset == null)
            {
                Log("TriggerChime " + presetId + ": no such preset.");
                ChimeStatus = "Chime " + presetId + " is not configured";
                return ChimeResult.Fail("Chime " + presetId + " is not configured.");
            }

            var result = await _player.PlayAsync(preset);

            if (result.Success)
            {
                ChimeStatus = "Played " + preset.Name;
                Log("Played preset " + presetId + " (" + preset.Name + ").");
            }
            else
            {
                ChimeStatus = "Chime failed: " + result.Message;
                Log("Preset " + presetId + " failed: " + result.Message);
            }

            return result;
        }

        /// <summary>
        /// With no stored refresh token the driver goes offline and stops at once. Otherwise the
        /// Sonos restore is retried through NetworkReadiness, and the final result sets the
        /// indicators, the status and the UI.
        /// </summary>
        private async Task RestoreAuthorizationAsync()
        {
            if (!_settings.Auth.HasRefreshToken)
            {
                ChimeStatus = "Not connected to Sonos";
                SetOnline(false);
                return;
            }

            ChimeStatus = "Connecting to Sonos…";

            // At start-up the network may not be ready yet, so the reconnect is retried
            var restored = await NetworkReadiness.WithRetriesAsync(
                "Reconnecting to Sonos",
                async () =>
                {
                    // Each failed attempt's message is logged. PersistentLog is passed for the
                    // retry messages, so they also reach the processor's error log.
                    var result = await _sonos.RestoreAsync(_settings.Auth);

                    if (!result.Success)
                    {
                        Log(result.Message);
                    }

                    return result.Success;
                },
                PersistentLog);

            SetOnline(restored);
            ChimeStatus = restored ? "Connected to Sonos" : "Could not reconnect to Sonos — check the processor's internet connection";
            // Rebuilt because the UI definition depends on whether Sonos is authenticated.
            RefreshUi();
        }

        /// <summary>
        /// Persists the whole auth state on each change and makes both indicators follow
        /// IsAuthenticated.
        /// </summary>
        private void OnAuthStateChanged(object sender, SonosAuthState state)
        {
            _settings.Auth = state;
            _store.Save(_settings);
            SetOnline(state.IsAuthenticated);
            RefreshUi();
        }

        /// <summary>
        /// Builds a fresh snapshot for the web API on every call, including the current authorize
        /// URL.
        /// </summary>
        private AuthStatus GetAuthStatus()
        {
            return new AuthStatus
            {
                Authorized = _sonos.IsAuthenticated,
                AuthorizeUrl = _sonos.GetAuthorizeUrl(),
                Message = _sonos.IsAuthenticated ? "Connected to Sonos" : "Not connected to Sonos"
            };
        }

        /// <summary>
        /// Shared by the web API and ValidateAuthorization. On failure only the log changes; the
        /// status and the indicators keep their previous values.
        /// </summary>
        private async Task<ChimeResult> SubmitAuthCodeAsync(string code)
        {
            var result = await _sonos.AuthorizeAsync(code);
            Log(result.Message);

            if (result.Success)
            {
                ChimeStatus = "Connected to Sonos";
                SetOnline(true);
                RefreshUi();
            }

            return result;
        }

        /// <summary>
        /// Replaces the stored auth with a new SonosAuthState and saves it, then takes the driver
        /// offline and rebuilds the UI.
        /// </summary>
        private void DisconnectSonos()
        {
            _sonos.Disconnect();
            _settings.Auth = new SonosAuthState();
            _store.Save(_settings);
            ChimeStatus = "Not connected to Sonos";
            SetOnline(false);
            RefreshUi();
            Log("Disconnected from Sonos.");
        }

        private void SetOnline(bool online)
        {
            OnlineIndicatorIsOnline = online;
            ReadyIndicatorIsReady = online;
            NotifyPropertyChanged("onlineIndicator:isOnline", new DriverEntityValue(online));
            NotifyPropertyChanged("readyIndicator:isReady", new DriverEntityValue(online));
        }

        /// <summary>
        /// With no data directory in args, a fixed processor path is used.
        /// Directory.CreateDirectory also creates any missing parent directories.
        /// </summary>
        private static string ResolveUiFilePath(DriverControllerCreationArgs args)
        {
            var dataDirectory = args.DriverDataDirectoryPath;

            if (String.IsNullOrEmpty(dataDirectory))
            {
                dataDirectory = "/user/Data/ThirdParty/SELLEVAN/CHSONOSCHIME";
            }

            if (!Directory.Exists(dataDirectory))
            {
                Directory.CreateDirectory(dataDirectory);
            }

            return Path.Combine(dataDirectory, "uidefinitions.xml");
        }

        /// <summary>
        /// Only playable presets are listed. The file is written, read back and its text published;
        /// any failure is logged and not thrown, so constructor and handler callers go on.
        /// </summary>
        private void RefreshUi()
        {
            try
            {
                var presets = _settings.Presets.Where(preset => preset.IsPlayable).ToList();
                var ui = ChimeUi.Build(presets, _sonos.IsAuthenticated);
                File.WriteAllText(_uiFilePath, ui);
                NotifyPropertyChanged("extension:uiDefinition", new DriverEntityValue(File.ReadAllText(_uiFilePath)));
            }
            catch (Exception ex)
            {
                Log("Failed refreshing the UI: " + ex.GetBaseException().Message);
            }
        }

        // Cws.IChimeConfig

        public bool IsAuthorized { get { return _sonos.IsAuthenticated; } }

        /// <summary>
        /// The catalogue's chimes plus this profile's own audio.
        /// </summary>
        public async Task<IList<ChimeCatalogueEntry>> GetChimesAsync()
        {
            // Custom audio entries are appended after the catalogue's entries. Their FileName is
            // the custom audio Id, which ResolveCustomAudioUrl later maps back to a URL.
            var result = await _catalogue.GetChimesAsync();
            var own = _settings.CustomAudio.Select(audio => new ChimeCatalogueEntry
            {
                FileName = audio.Id,
                Description = audio.DisplayName
            });

            return result.Concat(own).ToList();
        }

        public Task<IList<SonosHousehold>> GetHouseholdsAsync() => _sonos.GetHouseholdsAsync();

        public Task<IList<SonosPlayer>> GetPlayersAsync(string householdId) => _sonos.GetPlayersAsync(householdId);

        public IList<ChimePreset> GetPresets() { return _settings.Presets; }

        public void SavePresets(IList<ChimePreset> presets)
        {
            // ToList stores a new list, so later changes to the caller's list do not reach the
            // settings; the UI is rebuilt because it lists the presets.
            _settings.Presets = presets.ToList();
            _store.Save(_settings);
            Log("Saved " + presets.Count + " preset(s) from the setup app.");
            RefreshUi();
        }

        public Task<ChimeResult> PreviewAsync(string chime, string playerId, int? volume)
        {
            return _player.PreviewAsync(chime, playerId, volume);
        }

        public Task<string> ResolveChimeUrlAsync(string chime) => _catalogue.GetChimeUrlAsync(chime);

        public bool IsLicensed { get { return _licence.IsLicensed; } }

        /// <summary>
        /// The identity every custom-audio call presents. Read at call time, so it always carries the
        /// currently active licence.
        /// </summary>
        private LicenceIdentity Identity()
        {
            // Read on each call, so a key validated later in the wizard is used by the next
            // custom-audio request.
            var client = _licence.Client;

            return new LicenceIdentity
            {
                Sku = client.Sku,
                LicenceKey = client.ActiveLicenceKey,
                Domain = client.Domain,
                // Null until the key has validated
                Hash = client.LicenceEntity == null ? null : client.LicenceEntity.Hash
            };
        }

        /// <summary>
        /// Maps a chime id the catalogue does not have to the stored URL of this profile's custom audio,
        /// or null when there is none.
        /// </summary>
        private string ResolveCustomAudioUrl(string chimeId)
        {
            var audio = _settings.CustomAudio.FirstOrDefault(item =>
                String.Equals(item.Id, chimeId, StringComparison.OrdinalIgnoreCase));

            return audio == null ? null : audio.Url;
        }

        public async Task<CustomAudioResult<IList<CustomAudio>>> GetCustomAudioAsync()
        {
            // On success the server's list replaces the stored one and is saved. On failure the
            // stored list is returned, still marked Ok, so the failure shows only in the log.
            var result = await _customAudio.ListAsync(Identity());

            if (!result.Success)
            {
                // Shows what is already stored rather than refusing to open
                Log("Falling back to the stored custom audio: " + result.Message);

                return CustomAudioResult<IList<CustomAudio>>.Ok(
                    _settings.CustomAudio.ToList());
            }

            _settings.CustomAudio = result.Value.ToList();
            _store.Save(_settings);

            return CustomAudioResult<IList<CustomAudio>>.Ok(
                _settings.CustomAudio.ToList());
        }

        public Task<CustomAudioResult<UploadTicket>> CreateUploadTicketAsync(int slot, long sizeBytes)
        {
            return _customAudio.CreateTicketAsync(Identity(), slot, sizeBytes);
        }

        /// <summary>
        /// Only a successful commit changes the stored list, through Remember.
        /// </summary>
        public async Task<CustomAudioResult<CustomAudio>> CommitUploadAsync(int slot, string uploadId, string displayName)
        {
            var result = await _customAudio.CommitAsync(Identity(), slot, uploadId, displayName);

            if (!result.Success)
            {
                return result;
            }

            Remember(result.Value);
            Log("Custom chime saved in slot " + slot + ".");

            return result;
        }

        /// <summary>
        /// For a speech id the prefix is stripped to get the phrase; for any other id the phrase is
        /// null and only the slot is sent.
        /// </summary>
        public async Task<CustomAudioResult<IList<CustomAudio>>> DeleteCustomAudioAsync(int slot, string id)
        {
            // A generated chime is deleted by its phrase, not by its "say:" id
            var phrase = ChimeSource.KindOf(id) == ChimeSourceKind.Speech
                ? id.Substring(ChimeSource.SpeechPrefix.Length)
                : null;

            var result = await _customAudio.DeleteAsync(Identity(), slot, phrase);

            if (!result.Success)
            {
                return result;
            }

            // The server's list replaces the stored one; a null list clears the stored custom
            // audio.
            _settings.CustomAudio = (result.Value ?? new List<CustomAudio>()).ToList();
            _store.Save(_settings);

            return CustomAudioResult<IList<CustomAudio>>.Ok(
                _settings.CustomAudio.ToList());
        }

        public Task<CustomAudioResult<IList<ChimeVoice>>> GetVoicesAsync()
        {
            return _customAudio.GetVoicesAsync();
        }

        /// <summary>
        /// A successful generation is stored through Remember, like an upload.
        /// </summary>
        public async Task<CustomAudioResult<CustomAudio>> SpeakAsync(string text, string voice)
        {
            var result = await _customAudio.SpeakAsync(Identity(), text, voice);

            if (!result.Success)
            {
                return result;
            }

            Remember(result.Value);

            return result;
        }

        /// <summary>
        /// Replaces any entry with the same id, ignoring case, and appends the new one at the end;
        /// for example stored [A, b, C] plus "B" gives [A, C, B]. A null audio or one with an empty
        /// id is ignored.
        /// </summary>
        private void Remember(CustomAudio audio)
        {
            if (audio == null || String.IsNullOrEmpty(audio.Id))
            {
                return;
            }

            _settings.CustomAudio = _settings.CustomAudio
                .Where(existing => !String.Equals(existing.Id, audio.Id, StringComparison.OrdinalIgnoreCase))
                .Concat(new[] { audio })
                .ToList();
            _store.Save(_settings);
        }

        /// <summary>
        /// Removes every entry whose id matches, ignoring case, and saves the result.
        /// </summary>
        private void Forget(string chimeId)
        {
            _settings.CustomAudio = _settings.CustomAudio
                .Where(existing => !String.Equals(existing.Id, chimeId, StringComparison.OrdinalIgnoreCase))
                .ToList();
            _store.Save(_settings);
        }

        /// <summary>
        /// The wizard's save handler. Any exception is logged and reported against the wizard's controls
        /// rather than thrown back to the controller.
        /// </summary>
        private ConfigurationItemErrors ApplyConfigurationItems(
            DataDrivenConfigurationController.ApplyConfigurationAction action,
            string stepId,
            IDictionary<string, DriverEntityValue?> values)
        {
            var step = string.IsNullOrEmpty(stepId) ? "(none)" : stepId;

            try
            {
                Log("Applying configuration. action=" + action + " step=" + step + ".");

                var result = ApplyConfigurationItemsCore(action, stepId, values);

                Log("Configuration applied. action=" + action + " step=" + step
                    + " result=" + (result == null ? "ok" : "rejected") + ".");

                return result;
            }
            catch (Exception ex)
            {
                _log.Exception(ex, "Applying the configuration FAILED. action=" + action + " step=" + step);

                return ErrorOnEveryStep(
                    "Setup could not be completed: " + ex.GetBaseException().Message
                    + " Check the driver log (console, /user/Data/ThirdParty/SELLEVAN/CHSONOSCHIME/Logs, or Seq).");
            }
        }

        /// <summary>
        /// Each save first pushes the authorize URL, the licence status and the app URLs. Then Next
        /// on "Licence" checks the key, Next on "Setup" checks the Sonos authorization, and Finish
        /// re-checks the key when needed; any other step or action is accepted.
        /// </summary>
        private ConfigurationItemErrors ApplyConfigurationItemsCore(
            DataDrivenConfigurationController.ApplyConfigurationAction action,
            string stepId,
            IDictionary<string, DriverEntityValue?> values)
        {
            // Pushed on every save so the wizard always shows the current values
            PublishAuthorizeUrl();
            PushLicenceStatus(string.IsNullOrEmpty(_licenceStatus) ? LicenceStatusPlaceholder : _licenceStatus);
            PublishAppUrls(_productWrapper.BuildAppUrl(), _productWrapper.BuildChimeAppUrl());

            if (action == DataDrivenConfigurationController.ApplyConfigurationAction.Next)
            {
                if (stepId == "Licence")
                {
                    return ValidateLicence(values);
                }

                if (stepId == "Setup")
                {
                    return ValidateAuthorization(values);
                }
            }
            else if (action == DataDrivenConfigurationController.ApplyConfigurationAction.Finish)
            {
                // A Finish checks the key again unless it is the one already validated and licensed
                var key = ReadString(values, "LicenceKey");

                // Example: "ABC" validated and still licensed, Finish with "ABC" gives null.
                // Finish with "abc" or "ABD" re-validates, because the comparison is ordinal and
                // case-sensitive.
                if (!_licence.IsLicensed || !string.Equals(key, _validatedLicenceKey, StringComparison.Ordinal))
                {
                    return ValidateLicence(values);
                }
            }

            return null;
        }

        /// <summary>Page 1: validates the entered licence key.</summary>
        private ConfigurationItemErrors ValidateLicence(IDictionary<string, DriverEntityValue?> values)
        {
            var licenceKey = ReadString(values, "LicenceKey");

            // The licence manager validates the key; its IsLicensed, State and FailureReason are
            // read straight after.
            _licence.Initialize(licenceKey);

            // Cleared on failure, so the next Finish checks the key again.
            _validatedLicenceKey = _licence.IsLicensed ? licenceKey : null;

            if (!_licence.IsLicensed)
            {
                PublishLicenceStatus("FAILED — " + _licence.FailureReason);

                // A rejection and a failed check need different actions, so they get different messages
                var message = _licence.State == LicenceState.Rejected
                    ? "Licensing failed — a valid licence is required. " + _licence.FailureReason
                    : "The licence could not be verified. Check the processor's internet access. "
                        + _licence.FailureReason;

                return Error("LicenceKey", message);
            }

            PublishLicenceStatus(DescribeLicence(_licence.ActiveLicenceKey));

            // The key is kept in the driver's own settings
            _settings.LicenceKey = _licence.ActiveLicenceKey;
            _store.Save(_settings);

            // The URLs are published before the deploy, and then again from its callback with the
            // URL it reports.
            PublishAppUrls(_productWrapper.BuildAppUrl(), _productWrapper.BuildChimeAppUrl());

            _productWrapper.Deploy(_licence.Client, url =>
            {
                PublishAppUrls(url, _productWrapper.ChimeAppUrl);
            });

            return null;
        }

        /// <summary>
        /// Brings a driver that was already licensed when it was last saved into the same state the
        /// Licence page leaves it in. The key comes back from the stored settings.
        /// </summary>
        private async Task RestoreLicenceAsync()
        {
            if (String.IsNullOrEmpty(_settings.LicenceKey))
            {
                PublishLicenceStatus("No licence key entered yet.");
                return;
            }

            // At start-up DNS may not be ready yet
            await NetworkReadiness.WaitForDnsAsync(PersistentLog);

            // Runs only after the DNS wait returns, so the first check at start-up is not made
            // before name resolution works.
            _licence.Initialize(_settings.LicenceKey);

            PublishLicenceStatus(
                _licence.IsLicensed
                    ? DescribeLicence(_licence.ActiveLicenceKey)
                    : "FAILED — " + _licence.FailureReason);

            if (!_licence.IsLicensed)
            {
                return;
            }

            PublishAppUrls(_productWrapper.BuildAppUrl(), _productWrapper.BuildChimeAppUrl());

            // Covers a device that was already licensed, which otherwise never reaches the licensed
            // path until someone changes a setting
            _productWrapper.Deploy(_licence.Client, url =>
            {
                PublishAppUrls(url, _productWrapper.ChimeAppUrl);
            });
        }

        /// <summary>
        /// An empty key gets the generic success text; a key starting with "PERP-", in any case, is
        /// reported as perpetual.
        /// </summary>
        private static string DescribeLicence(string activeKey)
        {
            if (String.IsNullOrEmpty(activeKey))
            {
                return "SUCCESS — the licence is active on this processor.";
            }

            return activeKey.StartsWith("PERP-", StringComparison.OrdinalIgnoreCase)
                ? "SUCCESS — perpetual licence, active on this processor."
                : "SUCCESS — licence active on this processor (30-day trial keys expire; check the store if unsure).";
        }

        /// <summary>Remembers the status so that every save can push it to the page again.</summary>
        private void PublishLicenceStatus(string status)
        {
            _licenceStatus = status;

            Log("Licence status: " + status);
            PushLicenceStatus(status);
        }

        /// <summary>
        /// Failures are logged and not thrown, because this runs inside wizard saves and background
        /// tasks.
        /// </summary>
        private void PushLicenceStatus(string status)
        {
            try
            {
                ConfigurationController.NotifyValuesChanged(new Dictionary<string, DriverEntityValue?>
                {
                    { "LicenceStatus", new DriverEntityValue(status) }
                });
            }
            catch (Exception ex)
            {
                Log("Could not publish the licence status: " + ex.GetBaseException().Message);
            }
        }

        /// <summary>
        /// The driver's state as reported by the diagnostics API.
        /// </summary>
        private DiagInfo BuildDiagInfo()
        {
            return new DiagInfo
            {
                DriverVersion = BuildVersion,
                InstanceId = InstanceId,
                LicenceState = _licence.State.ToString(),
                IsLicensed = _licence.IsLicensed,
                ProductWrapperState = _productWrapper.State ?? "not started",
                ProductWrapperError = _productWrapper.LastError,
                ProductMetadata = ProbeProductMetadata(),
                SonosAuthorized = _sonos.IsAuthenticated
            };
        }

        /// <summary>
        /// Fetches the product's version info twice, once with the client's Sku and once with the
        /// product id, and describes both outcomes.
        /// </summary>
        private string ProbeProductMetadata()
        {
            try
            {
                var client = _licence.Client;

                if (client == null)
                {
                    return "no licensing client (driver unlicensed)";
                }

                return "Sku='" + client.Sku + "' ProductId='" + ProductId + "'"
                    + "  | with Sku -> " + Fetch(client, client.Sku)
                    + "  | with ProductId -> " + Fetch(client, ProductId);
            }
            catch (Exception ex)
            {
                return "THREW: " + Chain(ex);
            }
        }

        /// <summary>
        /// Blocks the calling thread. Wait returns false on timeout, leaving the task running, and
        /// throws when the task faults; that exception is caught and described by Chain.
        /// </summary>
        private static string Fetch(Sellevan.LicencingServer.Client.LicencingServerClient client, string sku)
        {
            try
            {
                var task = client.GetVersionInfoAsync(sku);

                if (!task.Wait(TimeSpan.FromSeconds(15)))
                {
                    return "TIMED OUT after 15s";
                }

                var version = task.Result;

                if (version == null)
                {
                    return "returned null";
                }

                // On success the message is serialised with Json.NET into the returned text.
                return version.Message == null
                    ? "Message IS NULL — this is what nulls ProductData"
                    : "OK: " + Newtonsoft.Json.JsonConvert.SerializeObject(version.Message);
            }
            catch (Exception ex)
            {
                return "THREW: " + Chain(ex);
            }
        }

        /// <summary>
        /// Walks the InnerException chain from outer to inner; for example an outer
        /// InvalidOperationException "a" wrapping IOException "b" gives "InvalidOperationException:
        /// a  &lt;-- IOException: b".
        /// </summary>
        private static string Chain(Exception exception)
        {
            var description = string.Empty;

            for (var current = exception; current != null; current = current.InnerException)
            {
                description += (description.Length == 0 ? string.Empty : "  <-- ")
                    + current.GetType().Name + ": " + current.Message;
            }

            return description;
        }

        /// <summary>
        /// Which build of this driver is actually running.
        /// </summary>
        private static string BuildVersion
        {
            get { return DriverManifest.DriverVersion; }
        }

        /// <summary>
        /// Tells the wizard where the product app and the chime app live.
        /// </summary>
        private void PublishAppUrls(string productAppUrl, string chimeAppUrl)
        {
            try
            {
                ConfigurationController.NotifyValuesChanged(new Dictionary<string, DriverEntityValue?>
                {
                    { "ProductAppUrl", new DriverEntityValue(productAppUrl ?? string.Empty) },
                    { "ChimeAppUrl", new DriverEntityValue(chimeAppUrl ?? string.Empty) }
                });
            }
            catch (Exception ex)
            {
                Log("Could not publish the app URLs: " + ex.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Puts the active licence key back in the wizard's key field.
        /// </summary>
        private void OnLicensingChanged(object sender, EventArgs args)
        {
            if (string.IsNullOrEmpty(_licence.ActiveLicenceKey))
            {
                return;
            }

            try
            {
                ConfigurationController.NotifyValuesChanged(new Dictionary<string, DriverEntityValue?>
                {
                    { "LicenceKey", new DriverEntityValue(_licence.ActiveLicenceKey) }
                });
            }
            catch (Exception ex)
            {
                Log("Could not publish the licence key: " + ex.GetBaseException().Message);
            }
        }

        /// <summary>Page 2's validation, when it is being left by the NEXT button.</summary>
        private ConfigurationItemErrors ValidateAuthorization(IDictionary<string, DriverEntityValue?> values)
        {
            PublishAuthorizeUrl();

            var code = ReadString(values, "AuthCode");

            if (!String.IsNullOrEmpty(code))
            {
                // The REST call is offloaded so the Crestron command thread is not held for the round trip
                var task = Task.Run(() => SubmitAuthCodeAsync(code));

                if (!task.Wait(TimeSpan.FromSeconds(30)))
                {
                    return Error("AuthCode", "Sonos did not respond. Check the processor's internet access and try again.");
                }

                // The Sonos client's own failure message is shown on the AuthCode control.
                return task.Result.Success
                    ? null
                    : Error("AuthCode", task.Result.Message);
            }

            // No code: passes when already connected
            if (_sonos.IsAuthenticated)
            {
                return null;
            }

            return Error("AuthCode",
                "Not connected to Sonos yet. Go back a step and press AUTHORIZE NOW — or, if the browser could not hand the code "
                + "back to the processor, paste it here.");
        }

        private void PublishAuthorizeUrl()
        {
            try
            {
                ConfigurationController.NotifyValuesChanged(new Dictionary<string, DriverEntityValue?>
                {
                    { "AuthUrl", new DriverEntityValue(_sonos.GetAuthorizeUrl()) }
                });
            }
            catch (Exception ex)
            {
                Log("Could not publish the Sonos authorize URL: " + ex.GetBaseException().Message);
            }
        }

        private static string ReadString(IDictionary<string, DriverEntityValue?> values, string id)
        {
            DriverEntityValue? value;

            // A missing key and a key present with a null value both give null.
            if (!values.TryGetValue(id, out value) || !value.HasValue)
            {
                return null;
            }

            return value.Value.GetValue<string>();
        }

        /// <summary>
        /// Ties the message to one wizard control; the second constructor argument is left null.
        /// </summary>
        private static ConfigurationItemErrors Error(string itemId, string message)
        {
            return new ConfigurationItemErrors(new Dictionary<string, string> { { itemId, message } }, null);
        }

        /// <summary>
        /// The last resort for a save that could not be attributed to a single control: the message is
        /// put on every control that can show an error.
        /// </summary>
        private static ConfigurationItemErrors ErrorOnEveryStep(string message)
        {
            return new ConfigurationItemErrors(new Dictionary<string, string>
            {
                { "LicenceKey", message },
                { "LicenceStatus", message },
                { "AuthCode", message }
            }, null);
        }

        private void Log(string message)
        {
            _log.Event(LogEventLevel.Information, message);
        }

        /// <summary>
        /// For events that have to reach the operator: also written to the processor's error log.
        /// </summary>
        private void PersistentLog(string message)
        {
            _log.Event(LogEventLevel.Warning, message);

            try
            {
                ErrorLog.Notice(LogPrefix + message);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Teardown order: stop playback, the legacy API, CWS, the product wrapper, then the
        /// licence and Sonos clients, each unsubscribed before being disposed, and finally the base
        /// entity.
        /// </summary>
        public override void Dispose()
        {
            Log("Entity Dispose (unload / hot-swap teardown).");

            // Frees this instance's id for the next instance loaded into the process
            ReleaseInstanceId();

            if (_player != null)
            {
                _player.StopAll();
            }

            if (_legacyApi != null)
            {
                _legacyApi.Dispose();
            }

            if (_cws != null)
            {
                try
                {
                    // A CWS stop failure is logged so the rest of the teardown still runs.
                    _cws.Stop();
                }
                catch (Exception ex)
                {
                    Log("Stopping CWS failed: " + ex.GetBaseException().Message);
                }
            }

            if (_productWrapper != null)
            {
                _productWrapper.Dispose();
            }

            if (_licence != null)
            {
                _licence.LicensingChanged -= OnLicensingChanged;
                _licence.Dispose();
            }

            if (_sonos != null)
            {
                _sonos.AuthStateChanged -= OnAuthStateChanged;
                _sonos.Dispose();
            }

            base.Dispose();
        }
    }
}
