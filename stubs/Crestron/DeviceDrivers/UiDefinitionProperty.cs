// Stand-in for the driver SDK's UI definition property: its value is the UI definition file as it is on disk.
using System;
using System.IO;
using Crestron.DeviceDrivers.EntityModel.Data;

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
    public class UiDefinitionProperty
    {
        private readonly string _filePath;
        private readonly DriverLogger _logger;

        public UiDefinitionProperty(string filePath, DriverLogger logger)
        {
            _filePath = filePath;
            _logger = logger;
        }

        /// <summary>
        /// The file's text, or no value when it cannot be read.
        /// </summary>
        public DriverEntityValue? Read()
        {
            try
            {
                return new DriverEntityValue(File.ReadAllText(_filePath));
            }
            catch (Exception ex)
            {
                _logger.Log("Could not read the UI definition " + _filePath + ": " + ex.Message);
                return null;
            }
        }
    }
}
