// Stand-in for the processor SDK's environment: this machine plays a server-class processor whose
// application root is the folder named by CRESTRON_ROOT and whose LAN address is 127.0.0.1.
using System;

namespace Crestron.SimplSharp
{
    public enum eDevicePlatform
    {
        Appliance,
        Server
    }

    public enum eRuntimeEnvironment
    {
        SIMPL,
        SimplSharpPro
    }

    public enum EthernetAdapterType
    {
        EthernetLANAdapter
    }

    public class SystemInformation
    {
        public uint RamFree
        {
            get { return (uint)((GC.GetGCMemoryInfo().TotalAvailableMemoryBytes - GC.GetTotalMemory(false)) / 1024); }
        }

        public uint TotalRamSize
        {
            get { return (uint)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 1024); }
        }

        public string SerialNumber
        {
            get { return Environment.MachineName; }
        }
    }

    public static class CrestronEnvironment
    {
        public static eDevicePlatform DevicePlatform
        {
            get { return eDevicePlatform.Server; }
        }

        public static eRuntimeEnvironment RuntimeEnvironment
        {
            get { return eRuntimeEnvironment.SimplSharpPro; }
        }

        public static SystemInformation SystemInfo { get; } = new SystemInformation();
    }

    public static class InitialParametersClass
    {
        public static string RoomId
        {
            get { return "00"; }
        }

        public static string ControllerPromptName
        {
            get { return "STANDIN"; }
        }

        public static string FirmwareVersion
        {
            get { return Environment.Version.ToString(); }
        }
    }

    public static class CrestronEthernetHelper
    {
        public enum ETHERNET_PARAMETER_TO_GET
        {
            GET_CURRENT_IP_ADDRESS,
            GET_MAC_ADDRESS,
            GET_DOMAIN_NAME
        }

        public static string GetEthernetParameter(ETHERNET_PARAMETER_TO_GET parameter, short adapterId)
        {
            switch (parameter)
            {
                case ETHERNET_PARAMETER_TO_GET.GET_CURRENT_IP_ADDRESS:
                    return "127.0.0.1";
                case ETHERNET_PARAMETER_TO_GET.GET_MAC_ADDRESS:
                    return "00.00.00.00.00.00";
                default:
                    return "localhost";
            }
        }

        public static short GetAdapterdIdForSpecifiedAdapterType(EthernetAdapterType adapterType)
        {
            return 0;
        }
    }

    /// <summary>
    /// The processor's error log; on this machine a notice is printed to standard output.
    /// </summary>
    public static class ErrorLog
    {
        public static void Notice(string message)
        {
            CrestronConsole.PrintLine("Notice: " + message);
        }
    }
}
