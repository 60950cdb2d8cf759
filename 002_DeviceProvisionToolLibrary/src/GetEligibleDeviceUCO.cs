using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace DeviceProvisionToolLibrary
{
    /// <summary>
    /// The settings JSON beside the program: the eligible models and the update settings.
    /// </summary>
    public class EligibleDeviceRoot
    {
        public EligibleDeviceData data { get; set; }
    }

    public class EligibleDeviceData
    {
        public List<EligibleModel> models { get; set; }
        public bool ScanAllDevices { get; set; }
        public string DLM { get; set; }
        public string downloadUrl { get; set; }
        public string releasenoteUrl { get; set; }
        public bool autoCheckSetting { get; set; }
        public string lastCheckedTime { get; set; }
        public bool showTutorial { get; set; }
        public string newPackageVersion { get; set; }
        public string tppVersion { get; set; }
        public bool closeStatus { get; set; }
    }

    /// <summary>
    /// Models that share a support mode and the TPE versions supported on them.
    /// </summary>
    public class EligibleModel
    {
        public List<string> modelName { get; set; }
        public string supportMode { get; set; }
        public List<string> supportVersion { get; set; }
    }

    public class GetEligibleDeviceUCO
    {
        public static string ConfigFileName = "ThingsProProxy.json";

        public static EligibleDeviceRoot ReadConfig()
        {
            string json = File.ReadAllText(Path.GetFullPath(Path.Combine(Setting.BaseDirectoryPath, ConfigFileName)));
            return JsonConvert.DeserializeObject<EligibleDeviceRoot>(json);
        }

        public static EligibleDeviceRoot GetEligibleDevice()
        {
            throw new NotImplementedException("Update");
        }
    }
}
