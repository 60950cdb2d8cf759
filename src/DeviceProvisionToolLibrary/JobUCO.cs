using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace DeviceProvisionToolLibrary
{
    /// <summary>
    /// The job of the configuration and Linux-command routes: one status entry per device in
    /// Setting.jobStatus, the CSV report, the step UCO started in the background, and the rules the
    /// step UCOs consult (a step finished, a failed device's later steps skipped, the overall
    /// status and LEDs, a stop request).
    /// </summary>
    public class JobUCO
    {
        /// <summary>
        /// Builds the job status of the job's devices, opens the CSV report and starts the job's
        /// UCO on the folder the controller filled. The UCO's polling runs on a background worker,
        /// so the route answers at once.
        /// </summary>
        public static Task SetJob(AbstractJobs abstractJobs, string planId)
        {
            JobStatus jobStatus = CreateJobStatus(abstractJobs.deviceIpList, planId);
            Setting.allStepCount = 1;
            string folderName = Setting.loadPlanPath + "plan_" + planId;
            BackgroundWorker backgroundWorker = new BackgroundWorker();
            if (abstractJobs is ConfigurationOfJobs)
            {
                ConfigurationUCO configurationUCO = new ConfigurationUCO(jobStatus, abstractJobs);
                backgroundWorker.DoWork += (sender, e) => configurationUCO.ImportConfiguration(folderName);
            }
            else if (abstractJobs is LinuxCommandOfJobs)
            {
                LinuxCommandUCO linuxCommandUCO = new LinuxCommandUCO(jobStatus, abstractJobs);
                backgroundWorker.DoWork += (sender, e) => linuxCommandUCO.ImportCommand(folderName);
            }
            backgroundWorker.RunWorkerAsync();
            Setting.logger.LogEvent("[Info]:Job " + planId + " started on " + jobStatus.deviceOperationStatusList.Count + " device(s)");
            return Task.CompletedTask;
        }

        /// <summary>
        /// Makes Setting.jobStatus for a new job on the given devices, one entry per address however
        /// often it is listed (every step "none", the device "pending"), clears an earlier stop
        /// request and opens the job's CSV report with its header row. The step UCOs then mark
        /// their own steps "pending".
        /// </summary>
        public static JobStatus CreateJobStatus(List<string> deviceIpList, string planId)
        {
            JobStatus jobStatus = new JobStatus();
            jobStatus.planId = planId;
            if (Setting.PlanContent != null && Setting.PlanContent.data != null)
            {
                jobStatus.planName = Setting.PlanContent.data.planName;
            }
            jobStatus.allJobsCompleted = "false";
            jobStatus.deviceOperationStatusList = new List<DeviceOperationStatusList>();
            foreach (string ip in deviceIpList.Distinct())
            {
                DeviceInfo deviceInfo = DeviceListUCO.FindDeviceInfo(ip, Setting.deviceLogin);
                DeviceOperationStatusList deviceOperationStatus = new DeviceOperationStatusList();
                deviceOperationStatus.modelName = deviceInfo.modelName;
                deviceOperationStatus.serialNumber = deviceInfo.serialNumber;
                deviceOperationStatus.softwareVersion = deviceInfo.softwareVersion;
                deviceOperationStatus.macAddress = deviceInfo.macAddress;
                // The step UCOs find their devices by this exact text.
                deviceOperationStatus.ipAddress = ip;
                deviceOperationStatus.tpeInstallationStatus = "none";
                deviceOperationStatus.softwareUpgradeStatus = "none";
                deviceOperationStatus.configurationStatus = "none";
                deviceOperationStatus.registrationStatus = "none";
                deviceOperationStatus.linuxCommandStatus = "none";
                deviceOperationStatus.securityStatus = "none";
                deviceOperationStatus.overallStatus = "pending";
                deviceOperationStatus.completedStep = 0;
                deviceOperationStatus.latestUpdatedTime = DateTime.UtcNow.ToString("o");
                jobStatus.deviceOperationStatusList.Add(deviceOperationStatus);
            }
            Setting.planScanStop = false;
            Setting.jobStatus = jobStatus;
            Setting.exportCSV = new ExportCSV(planId);
            Setting.exportCSV.WriteToCSV(null);
            return jobStatus;
        }

        /// <summary>
        /// The current job's status. allJobsCompleted is "true" once no step of any device is
        /// pending or running; until then "false", or "canceling" after a stop while a step still
        /// runs.
        /// </summary>
        public static JobStatus GetJobStatus(string planId)
        {
            JobStatus jobStatus = Setting.jobStatus;
            if (jobStatus.deviceOperationStatusList == null)
            {
                return jobStatus;
            }
            SkipStoppedSteps();
            bool busy = jobStatus.deviceOperationStatusList.Any(device => !IsFinished(device));
            if (!busy)
            {
                jobStatus.allJobsCompleted = "true";
            }
            else
            {
                jobStatus.allJobsCompleted = Setting.planScanStop ? "canceling" : "false";
            }
            return jobStatus;
        }

        /// <summary>
        /// Whether a step is finished, so that the device's next step may start: "none",
        /// "succeed", "failed" and "skipped" are; "pending" and "running" are not. The waiting
        /// loops of the step UCOs ask this, so a stop request is carried out here first.
        /// </summary>
        public static bool GetStatus(string status)
        {
            SkipStoppedSteps();
            return status != "pending" && status != "running";
        }

        /// <summary>
        /// A device whose step failed: its steps still pending become "skipped".
        /// </summary>
        public static void SetJobsSkipped(ref DeviceOperationStatusList deviceOperationStatus)
        {
            if (deviceOperationStatus.tpeInstallationStatus == "pending") deviceOperationStatus.tpeInstallationStatus = "skipped";
            if (deviceOperationStatus.softwareUpgradeStatus == "pending") deviceOperationStatus.softwareUpgradeStatus = "skipped";
            if (deviceOperationStatus.configurationStatus == "pending") deviceOperationStatus.configurationStatus = "skipped";
            if (deviceOperationStatus.registrationStatus == "pending") deviceOperationStatus.registrationStatus = "skipped";
            if (deviceOperationStatus.linuxCommandStatus == "pending") deviceOperationStatus.linuxCommandStatus = "skipped";
            if (deviceOperationStatus.securityStatus == "pending") deviceOperationStatus.securityStatus = "skipped";
            deviceOperationStatus.latestUpdatedTime = DateTime.UtcNow.ToString("o");
        }

        /// <summary>
        /// Once no step of the device is pending or running: its overall status ("failed" if any
        /// step failed, else "succeed") shown on its LEDs.
        /// </summary>
        public static void CheckStatusSetLed(ref DeviceOperationStatusList deviceOperationStatus, Login deviceLogin)
        {
            if (!IsFinished(deviceOperationStatus))
            {
                return;
            }
            deviceOperationStatus.overallStatus = StepStatuses(deviceOperationStatus).Contains("failed") ? "failed" : "succeed";
            deviceOperationStatus.latestUpdatedTime = DateTime.UtcNow.ToString("o");
            int statusCode = LedUCO.SetLed(deviceOperationStatus.ipAddress, deviceOperationStatus.overallStatus, deviceLogin, deviceOperationStatus.modelName);
            Setting.logger.LogEvent("[Info]:" + deviceOperationStatus.ipAddress + " is " + deviceOperationStatus.overallStatus + ", LED statusCode = " + statusCode);
        }

        /// <summary>
        /// After a stop (PATCH job): every pending step of the job becomes "skipped"; a device that
        /// never started ends "skipped", a started one whose steps are all over gets its overall
        /// status. Running steps finish by themselves.
        /// </summary>
        private static void SkipStoppedSteps()
        {
            if (!Setting.planScanStop || Setting.jobStatus.deviceOperationStatusList == null)
            {
                return;
            }
            foreach (DeviceOperationStatusList item in Setting.jobStatus.deviceOperationStatusList)
            {
                DeviceOperationStatusList deviceOperationStatus = item;
                if (!StepStatuses(deviceOperationStatus).Contains("pending"))
                {
                    continue;
                }
                SetJobsSkipped(ref deviceOperationStatus);
                Setting.logger.LogEvent("[Info]:Job stopped: pending steps of " + deviceOperationStatus.ipAddress + " skipped");
                if (deviceOperationStatus.overallStatus == "pending")
                {
                    deviceOperationStatus.overallStatus = "skipped";
                }
                else
                {
                    CheckStatusSetLed(ref deviceOperationStatus, Setting.deviceLogin);
                }
            }
        }

        /// <summary>
        /// The step of a plan for the job's devices (their addresses in deviceIpList): each status
        /// entry that has not failed and that takeStep sets "pending" (it returns whether the
        /// device takes the step) gets a fresh update time; their indexes come back, each once.
        /// </summary>
        public static List<int> SetStepPending(JobStatus jobStatus, List<string> deviceIpList, Func<DeviceOperationStatusList, bool> takeStep)
        {
            List<int> deviceIndexList = new List<int>();
            foreach (string ip in deviceIpList)
            {
                for (int j = 0; j < jobStatus.deviceOperationStatusList.Count; j++)
                {
                    DeviceOperationStatusList deviceOperationStatus = jobStatus.deviceOperationStatusList[j];
                    if (deviceOperationStatus.overallStatus == "failed" || !ip.Equals(deviceOperationStatus.ipAddress) || deviceIndexList.Contains(j) || !takeStep(deviceOperationStatus))
                        continue;
                    deviceOperationStatus.latestUpdatedTime = DateTime.UtcNow.ToString("o");
                    deviceIndexList.Add(j);
                }
            }
            return deviceIndexList;
        }

        /// <summary>
        /// Polls every 5 seconds and starts the worker (argument: the index in the job status) for
        /// each device whose step is still pending after earlierStepsFinished says so, marking it
        /// "running" so that the next poll does not start it again; returns when no device is
        /// still pending.
        /// </summary>
        public static void RunStep(JobStatus jobStatus, List<int> deviceIndexList, Func<DeviceOperationStatusList, string> step,
            Action<DeviceOperationStatusList> setRunning, Func<DeviceOperationStatusList, bool> earlierStepsFinished, DoWorkEventHandler worker)
        {
            while (true)
            {
                bool allFinish = true;
                foreach (int deviceIndex in deviceIndexList)
                {
                    DeviceOperationStatusList deviceOperationStatus = jobStatus.deviceOperationStatusList[deviceIndex];
                    if (!step(deviceOperationStatus).Equals("pending"))
                        continue;
                    if (!earlierStepsFinished(deviceOperationStatus))
                    {
                        allFinish = false;
                        continue;
                    }
                    // earlierStepsFinished carries out a stop, which may have skipped this step.
                    if (!step(deviceOperationStatus).Equals("pending"))
                        continue;
                    setRunning(deviceOperationStatus);
                    BackgroundWorker backgroundWorker = new BackgroundWorker();
                    backgroundWorker.DoWork += worker;
                    backgroundWorker.RunWorkerAsync(deviceIndex);
                }
                if (allFinish) { break; }
                Thread.Sleep(5000);
            }
        }

        private static bool IsFinished(DeviceOperationStatusList deviceOperationStatus)
        {
            List<string> statuses = StepStatuses(deviceOperationStatus);
            return !statuses.Contains("pending") && !statuses.Contains("running");
        }

        private static List<string> StepStatuses(DeviceOperationStatusList deviceOperationStatus)
        {
            return new List<string>
            {
                deviceOperationStatus.tpeInstallationStatus,
                deviceOperationStatus.softwareUpgradeStatus,
                deviceOperationStatus.configurationStatus,
                deviceOperationStatus.registrationStatus,
                deviceOperationStatus.linuxCommandStatus,
                deviceOperationStatus.securityStatus
            };
        }
    }
}
