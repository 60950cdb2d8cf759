using System;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Threading;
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

        /// <summary>
        /// The leading "major.minor[.build[.revision]]" of a software version such as "2.2.0" or
        /// "2.2.0-1234". A device without a software version (empty or null, e.g. no TPE or not
        /// logged in) gives 0.0, which is below every supported version.
        /// </summary>
        public static Version GetThingsProVer(string softwareVersion)
        {
            Match match = Regex.Match(softwareVersion ?? string.Empty, @"^\d+(\.\d+){1,3}");
            if (!match.Success)
            {
                return new Version(0, 0);
            }
            return new Version(match.Value);
        }

        /// <summary>
        /// Waits for a device that restarts to answer again: logs in once a second until the login
        /// answers 200 or timeout milliseconds have passed, and returns the last login code (0
        /// when the device never answered).
        /// </summary>
        public static int GetWelcome(string ipAddress, Login deviceLogin, int timeout)
        {
            int statusCode = 0;
            Stopwatch stopwatch = Stopwatch.StartNew();
            do
            {
                statusCode = new DeviceApi(deviceLogin, ipAddress).loginStatus;
                if (statusCode == 200)
                {
                    break;
                }
                Thread.Sleep(1000);
            }
            while (stopwatch.ElapsedMilliseconds < timeout);
            Setting.logger.LogEvent("[Info]:Welcome of " + ipAddress + " statusCode = " + statusCode + " after " + stopwatch.ElapsedMilliseconds + " ms");
            return statusCode;
        }
    }
}
