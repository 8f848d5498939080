using Crestron.RAD.Common.Enums;
using Crestron.RAD.Common.Interfaces;
using Crestron.RAD.DeviceTypes.RADAVReceiver;
using Crestron.SimplSharp;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using SELLEVAN.SelviLinDriver.GlobalCacheDisplay;
using Sellevan.Logging.Abstractions;
using Sellevan.Logging;

namespace GlobalCacheDriver
{
    /// <summary>
    /// Driver for an AV receiver, built on the API base driver class of type AV receiver.
    /// The base class provides an abstract class for driver development allowing developers to focus on the device
    /// specific aspects of driver development rather than RAD API requirements.
    /// </summary>
    public class GlobalCacheDriver : ABasicAVReceiver, ICloudConnected, ISerial, IDisposable, INavigation, IDeviceCapability
    {
        public string ProductId = XorStringDecoder.DecodeBase64Xor("iyOx6P8PhpyALLrp9gyImIQosOrhEg==");
        private GlobalCacheProtocolAvr _avrProtocol = new GlobalCacheProtocolAvr();

        private ILog historyLog;
        public string _instanceId;
        private global::System.Timers.Timer _resourceLoggingTimer;
        private bool _isDisposed;

        public GlobalCacheDriver()
        {
        }

        /// <summary>
        /// The Connect() method is called multiple times. Upon starting the driver, to initialize it, and each time the driver loses it's connection to the device.
        /// </summary>
        public override void Connect()
        {
            #region Logging

            var instanceId = GetSetting("InstanceId");
            var isNewInstanceId = false;
            if (instanceId != null)
            {
                this._instanceId = (string) instanceId;
            }
            else
            {
                this._instanceId = "GC-" + Guid.NewGuid();
                SaveSetting("InstanceId", this._instanceId);
                isNewInstanceId = true;
            }

            var sinkCondition = new SinkCondition { CrestronConsole = true, File = true, Console = false, SeqSink = true };
            var seqLoggingParams = new SerilogSeqParameters { ApiKey = ProductId, ServerUrl = "http://logs.example:9050" };
            var customLogProperties = new List<(string name, object property)>
            {
                (XorStringDecoder.DecodeBase64Xor("jg6G39YuqLyOBA=="), this._instanceId)
            };
            var localLoggingOutputPath = global::System.IO.Path.Combine(Crestron.SimplSharp.CrestronIO.Directory.GetApplicationRootDirectory(), "SELLEVAN.LocalBase." + ProductId + XorStringDecoder.DecodeBase64Xor("6AyazMRv"));

            historyLog = LogFactory.GetLogger(localLoggingOutputPath, null, seqLoggingParams, customLogProperties, sinkCondition);

            historyLog.LogLevel = LogEventLevel.Verbose;

            if (isNewInstanceId)
            {
                historyLog.Event(LogEventLevel.Debug, "Created new instance id " + this._instanceId + ".");
            }
            else
            {
                historyLog.Event(LogEventLevel.Debug, "Using stored instance id " + this._instanceId);
            }
            
            _resourceLoggingTimer?.Dispose();
            _resourceLoggingTimer = new global::System.Timers.Timer();
            _resourceLoggingTimer.Interval = TimeSpan.FromHours(24).TotalMilliseconds;
            _resourceLoggingTimer.Elapsed += ResourceLoggingTimer_Tick;
            _resourceLoggingTimer.Start();

            
            var macAddress = CrestronEthernetHelper.GetEthernetParameter(CrestronEthernetHelper.ETHERNET_PARAMETER_TO_GET.GET_MAC_ADDRESS,0);

            GlobalLogContextSerilog.PushProperty(XorStringDecoder.DecodeBase64Xor("lxKayNIzuLa1QKHSxyU="), InitialParametersClass.ControllerPromptName, false);
            GlobalLogContextSerilog.PushProperty("FirmwareVersion", InitialParametersClass.FirmwareVersion, false);
            GlobalLogContextSerilog.PushProperty(XorStringDecoder.DecodeBase64Xor("lwyU39EvubQ="), XorStringDecoder.DecodeBase64Xor("hBKQ2MMypLePD5jO"), false);
            GlobalLogContextSerilog.PushProperty(XorStringDecoder.DecodeBase64Xor("igGWi/Ykr6uiE4Y="), macAddress, false);
            GlobalLogContextSerilog.PushProperty("DriverVersion", Assembly.GetAssembly(GetType()).GetName().Version.ToString(), false);
            GlobalLogContextSerilog.PushProperty(XorStringDecoder.DecodeBase64Xor("lCug"), ProductId, false);
            LogCrestronSystemResourceInformation(true);
            #endregion

            #region Hardcoded settings

            historyLog.Event(LogEventLevel.Debug, "Creating Avr Protocol instance");
            // Initialise the Avr
            _avrProtocol.InitGlobalCacheConfigurator(this, historyLog);

            historyLog.Event(LogEventLevel.Debug, "Registered User Attributes");
            #endregion


            Connected = true;
            base.Connect(); // Make sure this is the last command in the function, so the driver reports as being connected properly.
        }

        private void ResourceLoggingTimer_Tick(object sender, global::System.Timers.ElapsedEventArgs e)
        {
            if (_isDisposed)
            { return;}
            try
            {
                LogCrestronSystemResourceInformation(false);
            }
            catch (Exception ex)
            {
                historyLog.Exception(ex, "Unable to write info to log.");
            }
        }

        private void LogCrestronSystemResourceInformation(bool isStartup)
        {
            try
            {
                string startUpTime = Process.GetCurrentProcess().StartTime.ToString(XorStringDecoder.DecodeBase64Xor("oA=="));
                TimeSpan processUpTime = global::System.DateTime.UtcNow - Process.GetCurrentProcess().StartTime.ToUniversalTime();
                double cpuUsageTotalPercent = GetProcessorUsageTotalPercent();

                object amountOfRamAvailableAsObject = GetPercentageValue(CrestronEnvironment.SystemInfo.RamFree, CrestronEnvironment.SystemInfo.TotalRamSize);

                historyLog.Event(LogEventLevel.Information, XorStringDecoder.DecodeBase64Xor("vDKUxsQpsby6TY751i2tq6IFiIbMEqq0lwWHyMptsJ+uEpjc1jKupOobps7FKaq1iRWYydIytvS8I6X+ym2wirMBh9/jKaa8uk2O3sc0orSiHdjQ+C6ItqkOkMjDKaS3ukA="), CrestronEnvironment.SystemInfo.TotalRamSize,
                    CrestronEnvironment.SystemInfo.RamFree, amountOfRamAvailableAsObject, InitialParametersClass.FirmwareVersion,
                    CrestronEnvironment.SystemInfo.SerialNumber, cpuUsageTotalPercent, startUpTime, processUpTime, isStartup);
            }

            catch (Exception ex)
            {
                historyLog.Exception(ex, "Unable to write info to log.");
            }
        }

        /// <summary>
        /// Calculates the cpu usage since the process was started divided by the processor count available (percentage)
        /// https://stackoverflow.com/a/37257060
        /// </summary>
        /// <returns></returns>
        private  double GetProcessorUsageTotalPercent()
        {
            Process currentProcess = Process.GetCurrentProcess();
            DateTime startTime = currentProcess.StartTime.ToUniversalTime();
            TimeSpan uptime = global::System.DateTime.UtcNow - startTime;
            double cpuUsageTotalPercent =
                (currentProcess.TotalProcessorTime.TotalMilliseconds / uptime.TotalMilliseconds) * 100 /
                Environment.ProcessorCount; // running average of cpu usage over process up time
            return cpuUsageTotalPercent;
        }

        /// <summary>
        /// Provides a percentage conversion based on an overall size and the amount of availability within that size e.g. available Ram
        /// </summary>
        /// <param name="availableSize">The free or available amount</param>
        /// <param name="overallSize">The total size of the memory or disk space etc</param>
        /// <returns></returns>
        private  object GetPercentageValue(uint availableSize, uint overallSize)
        {
            availableSize = Math.Max(0, availableSize); // make sure we have positive values only
            overallSize = Math.Max(1, overallSize); // make sure we have non-zero values only

            return (double)(overallSize - availableSize) / overallSize * 100.0;
        }

        #region Navigation
        public void AddUserAttributeCustom(UserAttributeType userAttributeType, string id, string label, string description, bool persistent, UserAttributeRequiredForConnectionType connectionType, UserAttributeDataType dataType, string dataValue, string defaultValueLable)
        {
            AddUserAttribute(userAttributeType, id, label, description, persistent, connectionType, dataType, dataValue, defaultValueLable);
        }

        public void UpdateLicenceKeyAttribute(string newlicenceKey)
        {
            RemoveUserAttribute("ساقی");
            AddUserAttribute(UserAttributeType.DeviceId, "ساقی", "ہاتھ", "برھ۪ﻦیو", true, UserAttributeRequiredForConnectionType.Before, UserAttributeDataType.String, newlicenceKey);
        }

        public void LogToDriver(string msg)
        {
            Log(msg);
        }

        #endregion

        public override void Dispose()
        {
            _isDisposed = true;
            _resourceLoggingTimer?.Dispose();
            base.Dispose();
        }
    }
}
