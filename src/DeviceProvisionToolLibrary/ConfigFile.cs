/*
 * Loads ThingsProProxy.json from the base directory into a dynamic JSON tree and copies the DLM
 * environment value out of it. ReadJSONConfigFile must run first, because it produces the reader
 * that ReadDLMSettingsFromConfigFile takes.
 */
using Newtonsoft.Json;
using System;
using System.IO;

namespace DeviceProvisionToolLibrary
{
    public class ConfigFile
    {
        public struct DLMSettings
        {
            public string environment;
        }

        public void ReadDLMSettingsFromConfigFile(ref dynamic _jsonReader, ref DLMSettings dlmSettings)
        {
            dlmSettings.environment = _jsonReader["DLM"]["Environment"];
        }

        public dynamic ReadJSONConfigFile() {
            string configFileLocation = Setting.BaseDirectoryPath + "ThingsProProxy.json";
            string json = File.ReadAllText(configFileLocation);
            dynamic _jsonReader = JsonConvert.DeserializeObject(json);

            return _jsonReader;
        }
    }
}
