using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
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

        /// <summary>
        /// Shared by all workers, so a URL package is downloaded once.
        /// </summary>
        private static readonly object LockDownload = new object();

        public JobStatus jobStatus { get; set; }

        public SoftwareUpgrade softwareUpgrade { get; set; }

        public string folderName { get; set; }

        public List<int> deviceIndexList { get; set; }

        public SoftwareUpgradeUCO()
        {
        }

        /// <summary>
        /// Marks each job device whose address matches a status entry that has not failed as
        /// "pending" and remembers its index.
        /// </summary>
        public SoftwareUpgradeUCO(JobStatus jobStatus, List<string> deviceIpList, SoftwareUpgrade softwareUpgrade)
        {
            this.jobStatus = jobStatus;
            this.softwareUpgrade = softwareUpgrade;
            deviceIndexList = JobUCO.SetStepPending(jobStatus, deviceIpList, status =>
            {
                status.softwareUpgradeStatus = "pending";
                return true;
            });
        }

        /// <summary>
        /// Polls every 5 seconds and starts a worker for each pending device once its TPE
        /// installation is finished; returns when no device is still pending.
        /// </summary>
        public void UpgradeSoftware(string folderName)
        {
            this.folderName = folderName;
            JobUCO.RunStep(jobStatus, deviceIndexList, status => status.softwareUpgradeStatus, status => status.softwareUpgradeStatus = "running",
                status => JobUCO.GetStatus(status.tpeInstallationStatus), new DoWorkEventHandler(BGW_SoftwareUpgrade));
        }

        /// <summary>
        /// Per-device worker: sends the plan's package (its local file, or the one downloaded from
        /// its URL) to the device, waits for the device to restart and stores the new version.
        /// </summary>
        private void BGW_SoftwareUpgrade(object sender, DoWorkEventArgs e)
        {
            int deviceIndex = (int)e.Argument;
            DeviceOperationStatusList status = jobStatus.deviceOperationStatusList[deviceIndex];
            Debug.WriteLine("[Info]:Prepare to device Software Upgrade of" + status.ipAddress);
            Setting.logger.LogEvent("[Info]:Prepare to device Software Upgrade of" + status.ipAddress);

            status.message.key = null;
            status.overallStatus = "running";
            status.softwareUpgradeStatus = "running";
            status.latestUpdatedTime = DateTime.UtcNow.ToString("o");
            Setting.exportCSV.WriteToCSV(status);

            Login newlogin = Setting.deviceLogin;
            // A device whose TPE this plan installed is reached with the default login.
            if (!status.tpeInstallationStatus.Equals("none"))
            {
                newlogin = Setting.defaultLogin;
            }

            int statusCode = 0;
            try
            {
                string filepath = softwareUpgrade.isLocal ? Path.GetFullPath(Path.Combine(folderName, softwareUpgrade.softwareUpgradeFileName)) : GetPackageByUrl(softwareUpgrade.url, folderName);
                if (filepath == null || !File.Exists(filepath))
                {
                    status.message.key = "SOFTWARE_UPGRADE_FILE_NOT_FOUND";
                    status.message.value = "[Software Upgrade] : Cannot retrieve the software package. Check the file location or URL";
                    statusCode = 400;
                }
                else
                {
                    statusCode = UpgradeSoftware(newlogin, status.ipAddress, filepath);
                    if (statusCode == 200)
                    {
                        statusCode = GetWelcome(status.ipAddress, newlogin, 600000);
                        if (statusCode == 200)
                        {
                            string softwareVersion = string.Empty;
                            string firmwareVersion = string.Empty;
                            GetCurrentFirmwareVersion(status.ipAddress, ref statusCode, ref softwareVersion, ref firmwareVersion, newlogin);
                            status.softwareVersion = softwareVersion;
                        }
                        else
                        {
                            status.message.key = "WAIT_REBOOT_TIMEOUT_ERROR";
                            status.message.value = "[Software Upgrade] : Waiting for device reboot timeout. Please check the connection between this program and the target unit.";
                        }
                    }
                    else if (statusCode != 0)
                    {
                        status.message.key = "SOFTWARE_UPGRADE_ERROR";
                        status.message.value = "[Software Upgrade] : The device did not accept the software package.";
                    }
                }
            }
            catch (Exception ex)
            {
                statusCode = 400;
                status.message.key = "SOFTWARE_UPGRADE_EXCEPTION";
                status.message.value = "[Software Upgrade] : Unknown Error - Code: {" + ex.ToString() + "}";
                Setting.logger.LogEvent("Software Upgrade Exception : {0}", ex);
            }

            if (statusCode == 200)
            {
                status.completedStep++;
                status.message.value = "[Software Upgrade] Step " + status.completedStep + " of " + Setting.allStepCount + " is completed.";
                status.softwareUpgradeStatus = "succeed";
            }
            else
            {
                if (statusCode == 0)
                {
                    status.message.key = "DEVICE_DISCONNECT";
                    status.message.value = "[Software Upgrade] : Unknown Error - code: TIMEOUT";
                }
                status.softwareUpgradeStatus = "failed";
                JobUCO.SetJobsSkipped(ref status);
            }
            JobUCO.CheckStatusSetLed(ref status, newlogin);
            status.latestUpdatedTime = DateTime.UtcNow.ToString("o");
            Setting.exportCSV.WriteToCSV(status);
            Setting.logger.LogEvent("[Info]:Software Upgrade of " + status.ipAddress + " is " + status.softwareUpgradeStatus + "\n");
        }

        /// <summary>
        /// The package of a URL: downloaded into the folder the first time and kept in
        /// Setting.SoftwareUpgradeByUrlList for the other devices; null if the download fails.
        /// </summary>
        public static string GetPackageByUrl(string url, string folderName)
        {
            lock (LockDownload)
            {
                SoftwareUpgradeByUrl softwareUpgradeByUrl = Setting.SoftwareUpgradeByUrlList.Find(item => item.url.Equals(url));
                if (softwareUpgradeByUrl != null)
                {
                    return softwareUpgradeByUrl.filePath;
                }
                Certificates.Instance.GetCertificatesAutomatically();
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                Uri uri = new Uri(url);
                RestSharp.RestClient client = new RestSharp.RestClient(uri.GetLeftPart(UriPartial.Authority));
                RestSharp.RestRequest request = new RestSharp.RestRequest(uri.PathAndQuery, RestSharp.Method.GET);
                RestSharp.IRestResponse response = client.Execute(request);
                Setting.logger.LogEvent("[Info]:Download software package " + url + " statusCode = " + (int)response.StatusCode);
                if ((int)response.StatusCode != 200)
                {
                    return null;
                }
                FileController.CreateDirectory(folderName);
                string filePath = Path.GetFullPath(Path.Combine(folderName, Path.GetFileName(uri.LocalPath)));
                File.WriteAllBytes(filePath, response.RawBytes);
                Setting.SoftwareUpgradeByUrlList.Add(new SoftwareUpgradeByUrl { url = url, filePath = filePath });
                return filePath;
            }
        }

        /// <summary>
        /// Sends a software package to the device (multipart POST /api/v1/upgrades); the device
        /// installs it and restarts. Returns the HTTP code, 0 when nothing answered.
        /// </summary>
        public static int UpgradeSoftware(Login login, string ipAddress, string fileName)
        {
            string accessToken = string.Empty;
            int statusCode = LoginDevice.GetLogin(login, ipAddress, "/api/v1/auth", ref accessToken);
            Debug.WriteLine("Login statusCode: {0}", statusCode);

            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            var deviceClient = new RestSharp.RestClient(string.Format("https://{0}", ipAddress));
            var deviceRequest = new RestSharp.RestRequest("api/v1/upgrades", RestSharp.Method.POST);
            deviceRequest.AddHeader("Content-Type", "multipart/form-data");
            deviceRequest.AddHeader("Authorization", "Bearer " + accessToken);
            deviceRequest.AddFile("file", fileName);
            var response = deviceClient.Execute(deviceRequest);
            statusCode = (int)response.StatusCode;
            Debug.WriteLine("Response: {0}", response.Content);
            Setting.logger.LogEvent(string.Format("[Info]:Upgrade software of {0} code = {1} {2}", ipAddress, statusCode, response.Content));
            return statusCode;
        }
    }
}
