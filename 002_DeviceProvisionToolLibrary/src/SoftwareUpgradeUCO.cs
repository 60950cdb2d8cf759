using System;
using Newtonsoft.Json;

namespace DeviceProvisionToolLibrary
{
    /// <summary>
    /// A software package the upgrade step fetched from a URL, kept once per URL.
    /// </summary>
    public class SoftwareUpgradeByUrl
    {
        public string url { get; set; }
        public string filePath { get; set; }
    }

    public class SoftwareUpgradeUCO
    {
        public class DeviceGeneral
        {
            public string firmwareVersion { get; set; }
            public string softwareVersion { get; set; }
        }

        public class DeviceGeneralRoot
        {
            public DeviceGeneral data { get; set; }
        }

        /// <summary>
        /// Logs in and reads the device's software (TPE) and firmware versions.
        /// </summary>
        public static void GetCurrentFirmwareVersion(string ipAddress, ref int statusCode, ref string softwareVersion, ref string firmwareVersion, Login deviceLogin)
        {
            try
            {
                string responseString = string.Empty;
                DeviceApi deviceApi = new DeviceApi(deviceLogin, ipAddress);
                DeviceTask deviceTask = new DeviceTask();
                deviceTask.method = "GET";
                deviceTask.path = "/api/v1/device/general";
                deviceApi.Execute(deviceTask, ref statusCode, ref responseString);
                if (statusCode == 200)
                {
                    DeviceGeneralRoot deviceGeneral = JsonConvert.DeserializeObject<DeviceGeneralRoot>(responseString);
                    softwareVersion = deviceGeneral.data.softwareVersion;
                    firmwareVersion = deviceGeneral.data.firmwareVersion;
                }
            }
            catch (Exception ex)
            {
                statusCode = 400;
                Setting.logger.LogEvent("Get current firmware version Exception : {0}", ex);
            }
        }

        public static Version GetThingsProVer(string softwareVersion)
        {
            throw new NotImplementedException("Jobs");
        }

        public static int GetWelcome(string ipAddress, Login deviceLogin, int timeout)
        {
            throw new NotImplementedException("Jobs");
        }
    }
}
