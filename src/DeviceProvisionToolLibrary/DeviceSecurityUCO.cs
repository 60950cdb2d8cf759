using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading;
using Newtonsoft.Json;

namespace DeviceProvisionToolLibrary
{
    /// <summary>
    /// The security step of a plan, the last one: turns the device's provisioning service off when
    /// the plan asks and gives the device account the plan's new password, one background worker
    /// per device.
    /// </summary>
    public class DeviceSecurityUCO
    {
        /// <summary>
        /// The device's provisioning service settings; schedule.enable is read.
        /// </summary>
        public class ProvisioningConfiguration
        {
            public Schedule schedule { get; set; }
        }

        public class Schedule
        {
            public bool enable { get; set; }
        }

        /// <summary>
        /// Body of the device's password change for the logged-in account.
        /// </summary>
        public class PasswordData
        {
            public string oldPassword { get; set; }
            public string newPassword { get; set; }
        }

        public JobStatus jobStatus { get; set; }

        public Security security { get; set; }

        public List<int> deviceIndexList { get; set; }

        /// <summary>
        /// Marks each job device whose address matches a status entry that has not failed as
        /// "pending" and remembers its index.
        /// </summary>
        public DeviceSecurityUCO(JobStatus jobStatus, List<string> deviceIpList, Security security)
        {
            this.jobStatus = jobStatus;
            this.security = security;
            deviceIndexList = JobUCO.SetStepPending(jobStatus, deviceIpList, status =>
            {
                status.securityStatus = "pending";
                return true;
            });
        }

        /// <summary>
        /// Polls every 5 seconds and starts a worker for each pending device once all its earlier
        /// steps are finished; returns when no device is still pending.
        /// </summary>
        public void SetSecurity()
        {
            JobUCO.RunStep(jobStatus, deviceIndexList, status => status.securityStatus, status => status.securityStatus = "running",
                status => JobUCO.GetStatus(status.tpeInstallationStatus) && JobUCO.GetStatus(status.softwareUpgradeStatus) &&
                    JobUCO.GetStatus(status.configurationStatus) && JobUCO.GetStatus(status.registrationStatus) &&
                    JobUCO.GetStatus(status.linuxCommandStatus), new DoWorkEventHandler(BGW_Security));
        }

        /// <summary>
        /// Per-device worker: the provisioning service first (while the old password still logs
        /// in), then the password; the LEDs are then set with the new password.
        /// </summary>
        private void BGW_Security(object sender, DoWorkEventArgs e)
        {
            int deviceIndex = (int)e.Argument;
            DeviceOperationStatusList status = jobStatus.deviceOperationStatusList[deviceIndex];
            Debug.WriteLine("[Info]:Prepare to device Security of" + status.ipAddress);
            Setting.logger.LogEvent("[Info]:Prepare to device Security of" + status.ipAddress);

            status.message.key = null;
            status.overallStatus = "running";
            status.securityStatus = "running";
            status.latestUpdatedTime = DateTime.UtcNow.ToString("o");
            Setting.exportCSV.WriteToCSV(status);

            Login newlogin = Setting.deviceLogin;
            // A device whose TPE this plan installed is reached with the default login.
            if (!status.tpeInstallationStatus.Equals("none"))
            {
                newlogin = Setting.defaultLogin;
            }

            int statusCode = 200;
            string responseString = string.Empty;
            try
            {
                if (security.disableProvisionService)
                {
                    statusCode = TpeInstallUCO.EnableProvisioningConfiguration(status.ipAddress, ref responseString, false, newlogin);
                    if (statusCode != 200)
                    {
                        status.message.key = "DISABLE_PROVISION_SERVICE_ERROR";
                        status.message.value = "[Security] : Failed to disable the provisioning service of the target device.";
                    }
                }
                if (statusCode == 200 && !string.IsNullOrEmpty(security.newPassword))
                {
                    DeviceLogin deviceLogin = (DeviceLogin)newlogin;
                    PasswordData passwordData = new PasswordData { oldPassword = deviceLogin.password, newPassword = security.newPassword };
                    DeviceTask deviceTask = new DeviceTask();
                    deviceTask.method = "PUT";
                    deviceTask.path = "/api/v1/users/me/password";
                    deviceTask.payload = JsonConvert.SerializeObject(passwordData, Formatting.Indented);
                    DeviceApi deviceApi = new DeviceApi(newlogin, status.ipAddress);
                    deviceApi.Execute(deviceTask, ref statusCode, ref responseString);
                    if (statusCode == 200)
                    {
                        newlogin = new DeviceLogin { name = deviceLogin.name, password = security.newPassword, acceptEULA = true };
                    }
                    else
                    {
                        status.message.key = "CHANGE_PASSWORD_ERROR";
                        status.message.value = "[Security] : Failed to change the password of the device account.";
                    }
                }
            }
            catch (Exception ex)
            {
                statusCode = 400;
                status.message.key = "SECURITY_EXCEPTION";
                status.message.value = "[Security] : Unknown Error - Code: {" + ex.ToString() + "}";
                Setting.logger.LogEvent("Security Exception : {0}", ex);
            }

            if (statusCode == 200)
            {
                status.completedStep++;
                status.message.value = "[Security] Step " + status.completedStep + " of " + Setting.allStepCount + " is completed.";
                status.securityStatus = "succeed";
            }
            else
            {
                // A code of 0 means no HTTP response was received.
                if (statusCode == 0)
                {
                    status.message.key = "DEVICE_DISCONNECT";
                    status.message.value = "[Security] : Unknown Error - code: TIMEOUT";
                }
                status.securityStatus = "failed";
                JobUCO.SetJobsSkipped(ref status);
            }
            JobUCO.CheckStatusSetLed(ref status, newlogin);
            status.latestUpdatedTime = DateTime.UtcNow.ToString("o");
            Setting.exportCSV.WriteToCSV(status);
            Setting.logger.LogEvent("[Info]:Security of " + status.ipAddress + " is " + status.securityStatus + "\n");
        }
    }
}
