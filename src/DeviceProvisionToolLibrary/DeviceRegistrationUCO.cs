using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace DeviceProvisionToolLibrary
{
    /// <summary>
    /// The cloud registration step of a plan: every cloudServiceList entry of the plan on every
    /// device of the job, one background worker per device.
    /// </summary>
    public class DeviceRegistrationUCO
    {
        public JobStatus jobStatus { get; set; }

        public CloudService cloudService { get; set; }

        /// <summary>
        /// The folder the plan's files were unpacked into (the AWS certificate files).
        /// </summary>
        public string folderName { get; set; }

        public List<int> deviceIndexList { get; set; }

        /// <summary>
        /// Marks each job device whose address matches a status entry that has not failed as
        /// "pending" and remembers its index.
        /// </summary>
        public DeviceRegistrationUCO(JobStatus jobStatus, List<string> deviceIpList, CloudService cloudService)
        {
            this.jobStatus = jobStatus;
            this.cloudService = cloudService;
            deviceIndexList = JobUCO.SetStepPending(jobStatus, deviceIpList, status =>
            {
                status.registrationStatus = "pending";
                return true;
            });
        }

        /// <summary>
        /// Polls every 5 seconds and starts a worker for each pending device once its TPE
        /// installation, software upgrade and configuration steps are finished; returns when no
        /// device is still pending.
        /// </summary>
        public void RegisterDevices(string folderName)
        {
            this.folderName = folderName;
            JobUCO.RunStep(jobStatus, deviceIndexList, status => status.registrationStatus, status => status.registrationStatus = "running",
                status => JobUCO.GetStatus(status.tpeInstallationStatus) && JobUCO.GetStatus(status.softwareUpgradeStatus) &&
                    JobUCO.GetStatus(status.configurationStatus), new DoWorkEventHandler(BGW_Registration));
        }

        /// <summary>
        /// Per-device worker: registers the device with each cloud service of the plan in turn; the
        /// first service that returns a message key fails the step with that message.
        /// </summary>
        private void BGW_Registration(object sender, DoWorkEventArgs e)
        {
            int deviceIndex = (int)e.Argument;
            DeviceOperationStatusList status = jobStatus.deviceOperationStatusList[deviceIndex];
            Debug.WriteLine("[Info]:Prepare to device Registration of" + status.ipAddress);
            Setting.logger.LogEvent("[Info]:Prepare to device Registration of" + status.ipAddress);

            status.message.key = null;
            status.overallStatus = "running";
            status.registrationStatus = "running";
            status.latestUpdatedTime = DateTime.UtcNow.ToString("o");
            Setting.exportCSV.WriteToCSV(status);

            Login newlogin = Setting.deviceLogin;
            // A device whose TPE this plan installed is reached with the default login.
            if (!status.tpeInstallationStatus.Equals("none"))
            {
                newlogin = Setting.defaultLogin;
            }

            Message message = new Message();
            try
            {
                DeviceInfo deviceInfo = DeviceListUCO.FindDeviceInfo(status.ipAddress, newlogin);
                foreach (CloudServiceListItem cloudServiceItem in cloudService.cloudServiceList)
                {
                    DeviceTask deviceTask = new DeviceTask();
                    deviceTask.description = cloudServiceItem.serviceType;
                    deviceTask.payload = cloudServiceItem.post;
                    DeviceApi deviceApi = new DeviceApi(deviceInfo, newlogin);
                    switch (cloudServiceItem.serviceType)
                    {
                        case "dlm":
                            message = Register(new RegisterToDLM(), deviceTask, deviceApi);
                            break;
                        case "azureIotHub":
                        case "azureIotEdge":
                            message = Register(new RegisterToAzureIoTHub(), deviceTask, deviceApi);
                            break;
                        case "aws":
                            message = RegisterToAWS(deviceTask, deviceApi);
                            break;
                    }
                    Setting.logger.LogEvent(status.ipAddress + " Registration " + cloudServiceItem.serviceType + " : " + message.key);
                    if (message.key != null)
                        break;
                }
            }
            catch (Exception ex)
            {
                message.key = "REGISTRATION_EXCEPTION";
                message.value = "[Cloud Enrollment] : Unknown Error - Code: {" + ex.ToString() + "}";
                Setting.logger.LogEvent("Registration Exception : {0}", ex);
            }

            if (message.key == null)
            {
                status.completedStep++;
                status.message.value = "[Cloud Enrollment] Step " + status.completedStep + " of " + Setting.allStepCount + " is completed.";
                status.registrationStatus = "succeed";
            }
            else
            {
                status.message.key = message.key;
                status.message.value = message.value;
                status.registrationStatus = "failed";
                JobUCO.SetJobsSkipped(ref status);
            }
            JobUCO.CheckStatusSetLed(ref status, newlogin);
            status.latestUpdatedTime = DateTime.UtcNow.ToString("o");
            Setting.exportCSV.WriteToCSV(status);
            Setting.logger.LogEvent("[Info]:Registration of " + status.ipAddress + " is " + status.registrationStatus + "\n");
        }

        private static Message Register(RegistrationBehavior registrationBehavior, DeviceTask deviceTask, DeviceApi deviceApi)
        {
            registrationBehavior.InitInfo(deviceTask, deviceApi, null);
            return registrationBehavior.RegisterDevice().Result;
        }

        /// <summary>
        /// Uploads the AWS settings (the entry's post) and the plan's three certificate files to
        /// the device. The plan does not record their names: they are the plan folder's files that
        /// no section names; the one holding a private key is the key, of the two certificates the
        /// one whose name contains "root" is the root CA and the other the CA certificate.
        /// </summary>
        private Message RegisterToAWS(DeviceTask deviceTask, DeviceApi deviceApi)
        {
            Message message = new Message();
            SmartPlan smartPlan = Setting.PlanContent.data;
            List<string> sectionFiles = new List<string> { "smartPlan.json", smartPlan.tpeInstallation?.tpeLocalFileName, smartPlan.softwareUpgrade?.softwareUpgradeFileName,
                smartPlan.configuration?.configurationFileName, smartPlan.linuxCommand?.linuxCommandFileName };
            List<string> files = Directory.GetFiles(folderName).Where(file => !sectionFiles.Contains(Path.GetFileName(file))).ToList();
            string caPkFile = files.FirstOrDefault(file => File.ReadAllText(file).Contains("PRIVATE KEY-----"));
            List<string> certificateFiles = files.Where(file => file != caPkFile && File.ReadAllText(file).Contains("-----BEGIN CERTIFICATE-----")).ToList();
            string rootCaCertFile = certificateFiles.FirstOrDefault(file => Path.GetFileName(file).IndexOf("root", StringComparison.OrdinalIgnoreCase) >= 0);
            string caCertFile = certificateFiles.FirstOrDefault(file => file != rootCaCertFile);
            if (caPkFile == null || rootCaCertFile == null || caCertFile == null)
            {
                message.key = "AWS_CERTIFICATE_FILE_NOT_FOUND";
                message.value = "[Cloud Enrollment] AWS: Cannot find the certificate files of the plan.";
                return message;
            }
            string responseString = string.Empty;
            int statusCode = deviceApi.ExecuteAWS(deviceTask.payload.ToString(), caCertFile, caPkFile, rootCaCertFile, ref responseString);
            if (statusCode != 200 && statusCode != 201)
            {
                message.key = "AWS_SET_CERTIFICATE_ERROR";
                message.value = "[Cloud Enrollment] AWS: Failed to set AWS with the certificate files on the target device.";
            }
            return message;
        }

        /// <summary>
        /// The parts of "HostName=..;SharedAccessKeyName=..;SharedAccessKey=..".
        /// </summary>
        public static void SplitConnectString(string connectionString, ref string hostName, ref string keyName, ref string key)
        {
            foreach (string part in connectionString.Split(';'))
            {
                int index = part.IndexOf('=');
                if (index < 0)
                    continue;
                string value = part.Substring(index + 1);
                switch (part.Substring(0, index).Trim())
                {
                    case "HostName":
                        hostName = value;
                        break;
                    case "SharedAccessKeyName":
                        keyName = value;
                        break;
                    case "SharedAccessKey":
                        key = value;
                        break;
                }
            }
        }
    }
}
