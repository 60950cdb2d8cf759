/*
 * Installs TPE on each enrolled device that has no software version yet, as the first step of a
 * job. The constructor picks the pending devices, and InstallTpe checks for the package before
 * RunStep starts BGW_TpeInstall for each of them. Each worker copies the package over SCP, runs it
 * over SSH, waits for the device API to answer with the default login, and stores the installed
 * version. Workers share jobStatus, but each one changes only its own status entry, and they read
 * the filepath that InstallTpe sets before starting them. The two static helpers read and toggle
 * the device's provisioning configuration through the device API.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DeviceProvisionToolLibrary
{
    public class TpeInstallUCO
    {
        /// <summary>
        /// Reads the device's provisioning configuration; the HTTP code goes out through
        /// statusCode (400 on an exception). On failure the configuration comes back empty.
        /// </summary>
        public static DeviceSecurityUCO.ProvisioningConfiguration GetProvisioningConfiguration(string ipAddress, ref int statusCode, Login deviceLogin)
        {
            // Created before the try, so a failed read returns an empty configuration rather than
            // null.
            DeviceSecurityUCO.ProvisioningConfiguration provisioningConfiguration = new DeviceSecurityUCO.ProvisioningConfiguration();
            try
            {
                string responseString = string.Empty;
                DeviceApi deviceApi = new DeviceApi(deviceLogin, ipAddress);
                DeviceTask deviceTask = new DeviceTask();
                deviceTask.method = "GET";
                deviceTask.path = "/api/v1/provisioning";
                // Execute reports the HTTP code through the ref parameter; any code other than 200
                // leaves the configuration empty for the caller.
                deviceApi.Execute(deviceTask, ref statusCode, ref responseString);
                if (statusCode == 200)
                {
                    // The configuration sits under "data" in the reply. A reply without it makes
                    // ToObject throw on null, which the catch turns into 400.
                    provisioningConfiguration = JObject.Parse(responseString)["data"].ToObject<DeviceSecurityUCO.ProvisioningConfiguration>();
                }
            }
            catch (Exception ex)
            {
                // Replaces whatever code Execute had already set.
                statusCode = 400;
                Setting.logger.LogEvent("Get provisioning configuration Exception : {0}", ex);
            }
            return provisioningConfiguration;
        }

        /// <summary>
        /// Turns the device's provisioning schedule on or off and returns the HTTP code (400 on an
        /// exception); the reply body goes out through responseString.
        /// </summary>
        public static int EnableProvisioningConfiguration(string ipAddress, ref string responseString, bool enable, Login deviceLogin)
        {
            int statusCode = 0;
            try
            {
                // Only schedule.enable is filled in; the other properties are serialized with the
                // values a new instance holds.
                DeviceSecurityUCO.ProvisioningConfiguration provisioningConfiguration = new DeviceSecurityUCO.ProvisioningConfiguration();
                provisioningConfiguration.schedule = new DeviceSecurityUCO.Schedule();
                provisioningConfiguration.schedule.enable = enable;
                DeviceApi deviceApi = new DeviceApi(deviceLogin, ipAddress);
                DeviceTask deviceTask = new DeviceTask();
                deviceTask.method = "PUT";
                deviceTask.path = "/api/v1/provisioning";
                deviceTask.payload = JsonConvert.SerializeObject(provisioningConfiguration);
                deviceApi.Execute(deviceTask, ref statusCode, ref responseString);
            }
            catch (Exception ex)
            {
                statusCode = 400;
                Setting.logger.LogEvent("Enable provisioning configuration Exception : {0}", ex);
            }
            return statusCode;
        }

        /// <summary>
        /// Shared with every worker; each worker writes only the entry at its own index.
        /// </summary>
        public JobStatus jobStatus { get; set; }

        public TPEInstallation tpeInstallation { get; set; }

        /// <summary>
        /// Full path of the plan's TPE package.
        /// </summary>
        public string filepath { get; set; }

        /// <summary>
        /// Positions in jobStatus.deviceOperationStatusList, filled by the constructor.
        /// </summary>
        public List<int> deviceIndexList { get; set; }

        /// <summary>
        /// Marks each job device without TPE (no software version) whose address matches a status
        /// entry that has not failed as "pending". A device that has TPE keeps "none": the later
        /// steps switch to the default login once this status is other than "none".
        /// </summary>
        public TpeInstallUCO(JobStatus jobStatus, List<string> deviceIpList, TPEInstallation tpeInstallation)
        {
            this.jobStatus = jobStatus;
            this.tpeInstallation = tpeInstallation;
            deviceIndexList = JobUCO.SetStepPending(jobStatus, deviceIpList, status =>
            {
                // Returning false leaves the device out of deviceIndexList, so no worker is
                // started for it.
                if (!string.IsNullOrEmpty(status.softwareVersion))
                    return false;
                status.tpeInstallationStatus = "pending";
                return true;
            });
        }

        /// <summary>
        /// The first step: a worker for each pending device at once. A missing package fails every
        /// device without contacting any.
        /// </summary>
        public void InstallTpe(string folderName)
        {
            // Set before any worker starts, so all of them read the same package. GetFullPath
            // resolves a relative folder against the current directory.
            filepath = Path.GetFullPath(Path.Combine(folderName, tpeInstallation.tpeLocalFileName));
            if (!File.Exists(filepath))
            {
                // deviceIndex walks deviceIndexList; the status entry is looked up through the
                // stored index.
                for (int deviceIndex = 0; deviceIndex < deviceIndexList.Count; deviceIndex++)
                {
                    DeviceOperationStatusList status = jobStatus.deviceOperationStatusList[deviceIndexList[deviceIndex]];
                    status.tpeInstallationStatus = "failed";
                    status.message.key = "TPE_PACKAGE_NOT_FOUND";
                    status.message.value = "[TPE Installation] : Cannot retrieve the TPE package. Check the file location";
                    // These calls follow the same path as a failed worker, so the later steps
                    // treat this device the same way.
                    JobUCO.SetJobsSkipped(ref status);
                    JobUCO.CheckStatusSetLed(ref status, Setting.deviceLogin);
                    Setting.exportCSV.WriteToCSV(status);
                }
                return;
            }
            // The first step: nothing to wait for.
            JobUCO.RunStep(jobStatus, deviceIndexList, status => status.tpeInstallationStatus, status => status.tpeInstallationStatus = "running",
                status => true, new DoWorkEventHandler(BGW_TpeInstall));
        }

        /// <summary>
        /// Per-device worker: copies the package to the device over SCP with the platform account,
        /// runs it there over SSH (as a Linux command file is run), waits for the device's API to
        /// answer with the default login and reads the installed version.
        /// </summary>
        private void BGW_TpeInstall(object sender, DoWorkEventArgs e)
        {
            // The index RunStep passes to the worker, pointing into deviceOperationStatusList.
            int deviceIndex = (int)e.Argument;
            DeviceOperationStatusList status = jobStatus.deviceOperationStatusList[deviceIndex];
            Debug.WriteLine("[Info]:Prepare to device TPE Installation of" + status.ipAddress);
            Setting.logger.LogEvent("[Info]:Prepare to device TPE Installation of" + status.ipAddress);

            // Clears a key left by an earlier step, so any key set by the end belongs to this
            // step.
            status.message.key = null;
            status.overallStatus = "running";
            status.tpeInstallationStatus = "running";
            status.latestUpdatedTime = DateTime.UtcNow.ToString("o");
            // Records the running state in the CSV before the long copy and install.
            Setting.exportCSV.WriteToCSV(status);

            int statusCode = 0;
            try
            {
                // An address without ":8443" makes IndexOf return -1, so Substring throws and the
                // device ends with TPE_INSTALLATION_EXCEPTION.
                SCPParameter scpParameter = new SCPParameter();
                // The stored address without its ":8443" port, as the Linux command step copies.
                scpParameter.ipv6Address = status.ipAddress.Substring(0, status.ipAddress.IndexOf(":8443"));
                scpParameter.username = Setting.platformAccount.userName;
                scpParameter.password = Setting.platformAccount.password;
                scpParameter.localFilePath = filepath;
                // The package keeps its file name and goes into a fixed home directory on the
                // device.
                scpParameter.remoteFilePath = "/home/selmeria/" + Path.GetFileName(filepath);
                if (!PlatformUCO.CopyPackageToDevice(scpParameter))
                {
                    status.message.key = "COPY_PACKAGE_TO_DEVICE_ERROR";
                    status.message.value = "[TPE Installation] : Can't upload the TPE package to the target device.";
                    statusCode = 400;
                }
                else
                {
                    // The command names the copied file, which is also what RunExecFileAsync is
                    // told to run.
                    LinuxCommand installCommand = new LinuxCommand { enable = true, timeout = 1800, linuxCommandFileName = Path.GetFileName(filepath) };
                    LinuxResponse linuxResponse = LinuxExecuteFileUCO.RunExecFileAsync(scpParameter, Path.GetFileName(filepath), installCommand);
                    // Any nonzero exit code fails the step, and the code is put into the message.
                    if (linuxResponse.exit != 0)
                    {
                        status.message.key = "TPE_INSTALLATION_ERROR";
                        status.message.value = "[TPE Installation] : The TPE package failed to install - code: {" + linuxResponse.exit + "}";
                        statusCode = 400;
                    }
                    else
                    {
                        // The newly installed TPE answers with the default login. 600000 ms gives
                        // the device up to ten minutes to come up.
                        statusCode = SoftwareUpgradeUCO.GetWelcome(status.ipAddress, Setting.defaultLogin, 600000);
                        if (statusCode == 200)
                        {
                            string softwareVersion = string.Empty;
                            string firmwareVersion = string.Empty;
                            // Overwrites statusCode, so a failed version read after a successful
                            // welcome still fails the step. A stored non-empty version marks the
                            // device as having TPE.
                            SoftwareUpgradeUCO.GetCurrentFirmwareVersion(status.ipAddress, ref statusCode, ref softwareVersion, ref firmwareVersion, Setting.defaultLogin);
                            status.softwareVersion = softwareVersion;
                        }
                        else
                        {
                            status.message.key = "WAIT_REBOOT_TIMEOUT_ERROR";
                            status.message.value = "[TPE Installation] : Waiting for TPE to start timeout. Please check the connection between this program and the target unit.";
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                statusCode = 400;
                status.message.key = "TPE_INSTALLATION_EXCEPTION";
                status.message.value = "[TPE Installation] : Unknown Error - Code: {" + ex.ToString() + "}";
                Setting.logger.LogEvent("TPE Installation Exception : {0}", ex);
            }

            // The code is 200 only when the copy, install, welcome and version read all succeeded.
            if (statusCode == 200)
            {
                status.completedStep++;
                status.message.value = "[TPE Installation] Step " + status.completedStep + " of " + Setting.allStepCount + " is completed.";
                status.tpeInstallationStatus = "succeed";
            }
            else
            {
                // A welcome that never answered returns 0, so its WAIT_REBOOT_TIMEOUT_ERROR key is
                // replaced here by DEVICE_DISCONNECT.
                if (statusCode == 0)
                {
                    status.message.key = "DEVICE_DISCONNECT";
                    status.message.value = "[TPE Installation] : Unknown Error - code: TIMEOUT";
                }
                status.tpeInstallationStatus = "failed";
                JobUCO.SetJobsSkipped(ref status);
            }
            // Uses the default login whether the step succeeded or failed.
            JobUCO.CheckStatusSetLed(ref status, Setting.defaultLogin);
            status.latestUpdatedTime = DateTime.UtcNow.ToString("o");
            // Writes the final state, together with the message set above, as the device's last
            // CSV row for this step.
            Setting.exportCSV.WriteToCSV(status);
            Setting.logger.LogEvent("[Info]:TPE Installation of " + status.ipAddress + " is " + status.tpeInstallationStatus + "\n");
        }
    }
}
