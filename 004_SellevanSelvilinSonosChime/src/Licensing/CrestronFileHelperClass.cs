/*
 * Works out, once in the static constructor, the folders and web routes used by the licensing and
 * web code. It picks one of three layouts: the server platform, the SIMPL runtime, or any other
 * runtime. Each branch assigns every field before it returns. The log path template keeps a {0}
 * slot for the caller to fill.
 */
using Crestron.SimplSharp;
using Crestron.SimplSharp.CrestronIO;

namespace Sellevan.Selvilin.SonosChime.Licensing
{
    /// <summary>
    /// Licence, web, asset and log locations for the platform and runtime the driver runs on.
    /// </summary>
    public static class CrestronFileHelperClass
    {
        public static readonly string LicenceFolder;
        public static readonly string BaseWebPath;
        public static readonly string BaseWebRoute;
        public static readonly string BaseAssetPath;
        public static readonly string BaseComponentsPath;
        public static readonly string BaseLogPathTemplate;

        static CrestronFileHelperClass()
        {
            // The application root is read once and shared by every branch.
            var root = Directory.GetApplicationRootDirectory();

            if (CrestronEnvironment.DevicePlatform == eDevicePlatform.Server)
            {
                LicenceFolder = Path.Combine(root, "user/Data/ThirdParty/SELLEVAN/Licenses");
                BaseWebPath = Path.Combine(root, "html/");
                // The ?? turns a null RoomId into an empty segment instead of passing null to
                // Path.Combine.
                BaseWebRoute = Path.Combine(root, InitialParametersClass.RoomId ?? "");
                // On the server this asset path is a fixed absolute folder and is not built from
                // the root.
                BaseAssetPath = "/opt/crestron/virtualcontrol/webui/sellevan";
                BaseComponentsPath = Path.Combine(root, "html/sellevan");
                BaseLogPathTemplate = Path.Combine(root, "user/Data/ThirdParty/SELLEVAN/{0}/Logs");
                return;
            }

            // Outside the server platform, the licence and log folders are absolute and the same
            // for both remaining runtimes.
            LicenceFolder = "/user/Data/ThirdParty/SELLEVAN/licence/";
            BaseLogPathTemplate = "/user/Data/ThirdParty/SELLEVAN/{0}/Logs";

            if (CrestronEnvironment.RuntimeEnvironment == eRuntimeEnvironment.SIMPL)
            {
                // String concatenation turns a null RoomId into nothing, which gives
                // "/html/sellevan//".
                BaseWebPath = Path.Combine(root, "/html/sellevan/" + InitialParametersClass.RoomId + "/");
                BaseWebRoute = Path.Combine(root, "/sellevan/" + InitialParametersClass.RoomId + "/");
                BaseAssetPath = Path.Combine(root, "/html/VirtualControl/config/settings/sellevan");
                BaseComponentsPath = Path.Combine(root, "/html/sellevan/" + InitialParametersClass.RoomId);
                return;
            }

            // The non-SIMPL layout uses one lcddrivers folder with no room id in the path.
            BaseWebPath = Path.Combine(root, "/html/lcddrivers/");
            BaseWebRoute = Path.Combine(root, "/lcddrivers/");
            BaseAssetPath = Path.Combine(root, "/html/VirtualControl/config/settings/sellevan");
            BaseComponentsPath = Path.Combine(root, "/html/lcddrivers/");
        }
    }
}
