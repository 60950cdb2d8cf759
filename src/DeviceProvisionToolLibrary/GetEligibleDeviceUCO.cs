/*
 * Reads and updates ThingsProProxy.json in Setting.BaseDirectoryPath. GetEligibleDevice fetches
 * the eligible-device list from the repository chosen by the file's DLM setting. Only a 200 answer
 * whose body parses and carries models replaces the local model groups, writes the settings back
 * and refreshes Setting.supportedModelsList. Any other outcome is logged and the settings are
 * returned as read, with the file and that list unchanged.
 */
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
        public PlatformAccount platformAccount { get; set; }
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
            // A missing or unreadable file throws from File.ReadAllText.
            string json = File.ReadAllText(Path.GetFullPath(Path.Combine(Setting.BaseDirectoryPath, ConfigFileName)));
            return JsonConvert.DeserializeObject<EligibleDeviceRoot>(json);
        }

        /// <summary>
        /// download elibigibledevicelist: the models of the update repository's eligible-device
        /// list replace the local ones; a failed download keeps and returns the local settings.
        /// </summary>
        public static EligibleDeviceRoot GetEligibleDevice()
        {
            EligibleDeviceRoot eligibleDevice = ReadConfig();
            // Starts at 0; on failure the log reports whatever code HttpExecute left here.
            int statusCode = 0;
            string content = string.Empty;
            EligibleDeviceRoot downloaded = null;
            DeviceApi.HttpExecute(GetRepositoryUrl(eligibleDevice.data.DLM) + "/api/v1/eligible-devices", ref statusCode, ref content);
            if (statusCode == 200)
            {
                try
                {
                    downloaded = JsonConvert.DeserializeObject<EligibleDeviceRoot>(content);
                }
                catch (JsonException ex)
                {
                    Setting.logger.LogEvent("Eligible device list unreadable : {0}", ex);
                }
            }
            if (downloaded == null || downloaded.data == null || downloaded.data.models == null)
            {
                Setting.logger.LogEvent("Download eligible device list fail : {0}", statusCode);
                return eligibleDevice;
            }

            // Only the models come from the download; every other setting keeps its local value.
            eligibleDevice.data.models = downloaded.data.models;
            // Serializes the whole root, so the file is rewritten in Newtonsoft's default compact
            // layout.
            File.WriteAllText(Path.GetFullPath(Path.Combine(Setting.BaseDirectoryPath, ConfigFileName)), JsonConvert.SerializeObject(eligibleDevice));
            List<string> supportedModels = new List<string>();
            // Flattens the groups: groups [A, B] and [C] give A, B, C.
            foreach (EligibleModel model in eligibleDevice.data.models)
            {
                supportedModels.AddRange(model.modelName);
            }
            Setting.supportedModelsList = supportedModels;
            return eligibleDevice;
        }

        /// <summary>
        /// The update repository of a DLM environment, as AutoUpdateUCO.GetNewVersionInfo picks it.
        /// </summary>
        private static string GetRepositoryUrl(string environment)
        {
            // Matching is exact and case-sensitive, so "Stage" or a null environment falls through
            // to the default repository.
            if ("stage".Equals(environment))
                return "https://repo.stage.example";
            if ("dev".Equals(environment) || "develop".Equals(environment))
                return "https://repo.dev.example";
            return "https://repo.cloud.example";
        }
    }
}
