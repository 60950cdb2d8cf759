/*
 * Runs an uploaded Linux script on each device of a provisioning job and records each outcome in
 * the shared job status. The constructor finds the job's devices in the status list, marks them
 * pending and keeps their indexes. ImportCommand then reads the command settings, checks that the
 * script exists and polls until each pending device has finished its earlier steps, starting one
 * background worker per device. Each worker calls EnableProvisioningConfiguration with false,
 * cycles SSH, copies the script over SCP, runs it through LinuxExecuteFileUCO, restores the saved
 * schedule and writes the status, a CSV row and the output text. The constructor must run before
 * ImportCommand, and ImportCommand sets the command, file name and path that the workers read.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net.NetworkInformation;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO;
using System.Diagnostics;
using RestSharp;
using System.Threading;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web;
using Renci.SshNet;
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.Win32;

namespace DeviceProvisionToolLibrary
{
    public class LinuxCommandUCO
    {
        /// <summary>
        /// Shared with the workers, which write into its device entries from their own threads;
        /// every index in deviceIndexList points into its deviceOperationStatusList.
        /// </summary>
        public JobStatus jobStatus { get; set; }

        public LinuxCommandOfJobs linuxCommandOfJobs { get; set; }

        public LinuxCommand linuxCommand { get; set; }

        /// <summary>
        /// Folder linuxCommand_&lt;planId&gt; under Setting.loadPlanPath; each worker writes its
        /// device's script output there through an ExportCSV built from the plan id and the
        /// device's serial number.
        /// </summary>
        public string linuxCommandFolder { get; set; }

        public string downloadpath { get; set; }

        public string _folderpath { get; set; }
        /// <summary>
        /// Name of the uploaded script, set by ImportCommand; the workers reuse it as the remote
        /// file name and pass it to RunExecFileAsync.
        /// </summary>
        public string file { get; set; }

        /// <summary>
        /// Full local path of the script, folderName joined with file; ImportCommand checks that it
        /// exists before any worker copies it.
        /// </summary>
        public string filepath { get; set; }

        public int deviceCount { get; set; }

        public int jobDeviceCount { get; set; }

        /// <summary>
        /// Positions in jobStatus.deviceOperationStatusList of the devices this job runs on; an
        /// index appears twice if its IP is listed twice in deviceIpList.
        /// </summary>
        public List<int> deviceIndexList { get; set; }

        public LinuxCommandUCO()
        {
        }

        public LinuxCommandUCO(JobStatus jobStatus, AbstractJobs linuxCommandOfJobs)
        {
            this.jobStatus = jobStatus;
            // Throws InvalidCastException if the job is any other AbstractJobs subclass.
            this.linuxCommandOfJobs = (LinuxCommandOfJobs)linuxCommandOfJobs;

            deviceCount = jobStatus.deviceOperationStatusList.Count();
            jobDeviceCount = this.linuxCommandOfJobs.deviceIpList.Count();
            deviceIndexList = new List<int>();

            linuxCommandFolder = Path.GetFullPath(Path.Combine(Setting.loadPlanPath, "linuxCommand_" + jobStatus.planId));
            FileController.CreateDirectory(linuxCommandFolder);
            // Matches each job IP against every status entry, leaving out entries already failed,
            // so they never become pending. Example: job IPs [A, B] and status list [A, B failed,
            // C] give deviceIndexList [0], with only entry 0 pending.
            for (int i = 0; i < jobDeviceCount; i++)
            {
                for (int j = 0; j < deviceCount; j++)
                {
                    if (jobStatus.deviceOperationStatusList[j].overallStatus == "failed")
                        continue;

                    if (!this.linuxCommandOfJobs.deviceIpList[i].Equals(jobStatus.deviceOperationStatusList[j].ipAddress)) 
                        continue;

                    jobStatus.deviceOperationStatusList[j].linuxCommandStatus = "pending";
                    jobStatus.deviceOperationStatusList[j].latestUpdatedTime = System.DateTime.UtcNow.ToString("o");
                    deviceIndexList.Add(j);
                }
            }
        }

        /// <summary>
        /// Marked async but never awaits, so it runs to the end on the caller's thread, sleeps
        /// included. When enable is false nothing more happens and the devices stay pending.
        /// </summary>
        public async void ImportCommand(string folderName)
        {
            FileController.CreateDirectory(folderName);

            GetPayloadItem(linuxCommandOfJobs.linuxCommand);
            // The name of the uploaded file, not linuxCommandFileName from the payload, decides
            // which file is checked, copied and run.
            file = linuxCommandOfJobs.linuxCommandFile.FileName;
            filepath = Path.GetFullPath(Path.Combine(folderName, file));

            if (linuxCommand.enable)
            {
                // Without the script, every device of the job fails at once with
                // LINUX_COMMAND_FILE_NOT_FOUND and gets a CSV row; no worker starts.
                if (!File.Exists(filepath))
                {
                    for (int deviceIndex = 0; deviceIndex < deviceIndexList.Count; deviceIndex++)
                    {
                        jobStatus.deviceOperationStatusList[deviceIndexList[deviceIndex]].linuxCommandStatus = "failed";
                        jobStatus.deviceOperationStatusList[deviceIndexList[deviceIndex]].latestUpdatedTime = System.DateTime.UtcNow.ToString("o");
                        jobStatus.deviceOperationStatusList[deviceIndexList[deviceIndex]].message.key = "LINUX_COMMAND_FILE_NOT_FOUND";
                        jobStatus.deviceOperationStatusList[deviceIndexList[deviceIndex]].message.value = "[Linux Command] : Linux Command file is missing.";
                        Setting.exportCSV.WriteToCSV(jobStatus.deviceOperationStatusList[deviceIndexList[deviceIndex]]);
                    }

                    return;
                }


                List<System.ComponentModel.BackgroundWorker> backgroundWorkers = new List<System.ComponentModel.BackgroundWorker>();
                // Polls every five seconds. A device is started only while its status is still
                // pending and its registration, configuration, software upgrade and TPE
                // installation statuses all pass JobUCO.GetStatus. The loop ends after a pass that
                // leaves no device pending apart from those started in it, and it does not wait
                // for the workers to finish.
                while (true)
                {
                    List<bool> createJob = new List<bool>();
                    for (int deviceIndex = 0; deviceIndex < deviceIndexList.Count; deviceIndex++)
                    {
                        createJob.Add(false);
                        // Devices already skipped, running, succeeded, failed or marked none are
                        // never started again.
                        if (jobStatus.deviceOperationStatusList[deviceIndexList[deviceIndex]].linuxCommandStatus.Equals("skipped"))
                        {
                            createJob[deviceIndex] = false;
                            continue;
                        }
                        else if (jobStatus.deviceOperationStatusList[deviceIndexList[deviceIndex]].linuxCommandStatus.Equals("none") ||
                                 jobStatus.deviceOperationStatusList[deviceIndexList[deviceIndex]].linuxCommandStatus.Equals("running") ||
                                 jobStatus.deviceOperationStatusList[deviceIndexList[deviceIndex]].linuxCommandStatus.Equals("succeed") ||
                                 jobStatus.deviceOperationStatusList[deviceIndexList[deviceIndex]].linuxCommandStatus.Equals("failed"))
                        {
                            createJob[deviceIndex] = false;
                            continue;
                        }

                        DeviceOperationStatusList newDeviceOperationStatus = jobStatus.deviceOperationStatusList[deviceIndexList[deviceIndex]];

                        bool finish = true;
                        if (!JobUCO.GetStatus(newDeviceOperationStatus.registrationStatus))
                            finish = false;
                        if (!JobUCO.GetStatus(newDeviceOperationStatus.configurationStatus))
                            finish = false;
                        if (!JobUCO.GetStatus(newDeviceOperationStatus.softwareUpgradeStatus))
                            finish = false;
                        if (!JobUCO.GetStatus(newDeviceOperationStatus.tpeInstallationStatus))
                            finish = false;

                        // A device whose earlier steps are not all done keeps createJob false and
                        // stays pending, which keeps allFinish false and the loop going.
                        if (!finish) 
                            continue;


                        createJob[deviceIndex] = true;
                    }

                    // Example: A pending and ready, B pending with its upgrade unfinished and C
                    // skipped give createJob [true, false, false]; A is started, B keeps allFinish
                    // false, and the later pass that starts B ends the loop.
                    bool allFinish = true;
                    for (int deviceIndex = 0; deviceIndex < deviceIndexList.Count; deviceIndex++)
                    {
                        if (createJob[deviceIndex])
                        {
                            // Re-reads the status, since a worker or another thread may have
                            // changed it since the first pass; anything no longer startable is
                            // passed over.
                            if (!(!jobStatus.deviceOperationStatusList[deviceIndexList[deviceIndex]].linuxCommandStatus.Equals("skipped") &&
                                !jobStatus.deviceOperationStatusList[deviceIndexList[deviceIndex]].linuxCommandStatus.Equals("none") &&
                                !jobStatus.deviceOperationStatusList[deviceIndexList[deviceIndex]].linuxCommandStatus.Equals("running") &&
                                !jobStatus.deviceOperationStatusList[deviceIndexList[deviceIndex]].linuxCommandStatus.Equals("succeed")) ||
                                jobStatus.deviceOperationStatusList[deviceIndexList[deviceIndex]].linuxCommandStatus.Equals("failed"))
                                continue;

                            // Spaces the workers five seconds apart, so starting n devices in one
                            // pass takes at least 5n seconds.
                            Thread.Sleep(5000);
                            // A stop or a failed earlier step may have skipped it during the sleep.
                            if (jobStatus.deviceOperationStatusList[deviceIndexList[deviceIndex]].linuxCommandStatus.Equals("skipped"))
                                continue;
                            System.ComponentModel.BackgroundWorker backgroundWorker = new System.ComponentModel.BackgroundWorker();
                            backgroundWorker.DoWork += new System.ComponentModel.DoWorkEventHandler(BGW_LinuxCommand);
                            // The worker gets the index into the status list, not the position in
                            // deviceIndexList.
                            backgroundWorker.RunWorkerAsync(deviceIndexList[deviceIndex]);
                            backgroundWorker.WorkerReportsProgress = true;
                            backgroundWorkers.Add(backgroundWorker);
                        }
                        else if (jobStatus.deviceOperationStatusList[deviceIndexList[deviceIndex]].linuxCommandStatus.Equals("pending"))
                            allFinish = false;
                    }

                    if (allFinish) { break; }

                    Thread.Sleep(5000);
                }
            }
        }

        /// <summary>
        /// Takes the payload either as a JSON object or as its body without braces;
        /// "enable":true,"timeout":60 becomes {'enable':true,'timeout':60}, which Newtonsoft reads
        /// because it accepts single-quoted names and strings.
        /// </summary>
        private void GetPayloadItem(dynamic payload)
        {
            linuxCommand = new LinuxCommand();

            // this will return a string regardless of whether payload is a dynamic 'object' or a dynamic 'string'
            string jsonObject = Convert.ToString(payload);

            // if not yet wrapped in {} because it's a dynamic 'string', then wrap it as it's necessary for proper JSON
            if (!jsonObject.StartsWith("{")) { jsonObject = "{" + jsonObject.Replace("\"", "'") + "}"; }

            // Deserialize the dynamic strings we constructed to types so we can use them.
            var linuxCommandJson = JsonConvert.DeserializeObject<Dictionary<string, dynamic>>(jsonObject);
            // All three keys must be present or the indexer throws; enable goes through
            // bool.Parse, and timeout is in seconds as LinuxExecuteFileUCO uses it.
            linuxCommand.enable = bool.Parse(linuxCommandJson["enable"].ToString());
            linuxCommand.timeout = int.Parse(linuxCommandJson["timeout"].ToString());
            linuxCommand.linuxCommandFileName = linuxCommandJson["linuxCommandFileName"].ToString();
        }

        /// <summary>
        /// Runs on a worker thread for one device, given its index into the status list. The device
        /// succeeds only if statusCode is still 200 after the version check, the provisioning call,
        /// SSH, the copy and the run; otherwise it fails and its remaining steps are passed to
        /// JobUCO.SetJobsSkipped.
        /// </summary>
        private async void BGW_LinuxCommand(object sender, DoWorkEventArgs e)
        {
            
            int deviceIndex = (int)e.Argument;
            Debug.WriteLine("[Info]:Prepare to device Linux Command of" + jobStatus.deviceOperationStatusList[deviceIndex].ipAddress);
            Setting.logger.LogEvent("[Info]:Prepare to device Linux Command of" + jobStatus.deviceOperationStatusList[deviceIndex].ipAddress);

            // Clears the earlier step's message key, since the success path below sets only the
            // message value.
            jobStatus.deviceOperationStatusList[deviceIndex].message.key = null;
            jobStatus.deviceOperationStatusList[deviceIndex].overallStatus = "running";
            jobStatus.deviceOperationStatusList[deviceIndex].linuxCommandStatus = "running";
            jobStatus.deviceOperationStatusList[deviceIndex].latestUpdatedTime = System.DateTime.UtcNow.ToString("o");
            Setting.exportCSV.WriteToCSV(jobStatus.deviceOperationStatusList[deviceIndex]);

            // Stays 0 only if no step sets it; 0 at the end is reported as DEVICE_DISCONNECT.
            int statusCode = 0;
            Login newlogin = Setting.deviceLogin;
            var supportTPEVersion = new Version("2.2.0");
            var TPEversion = SoftwareUpgradeUCO.GetThingsProVer(jobStatus.deviceOperationStatusList[deviceIndex].softwareVersion);
            // Devices below TPE 2.2.0 fail with 400 before any call to the device.
            if(TPEversion < supportTPEVersion)
            {
                jobStatus.deviceOperationStatusList[deviceIndex].message.key = "LINUX_COMMAND_CANNOT_SUPPORT_THIS_TPE_VERSION";
                jobStatus.deviceOperationStatusList[deviceIndex].message.value = "[Linux Command]: Please upgrade to TPE 2.2.0 or above before using Linux script in the porvisioning plan";
                statusCode = 400;
            }
            else
            {
                // When the TPE installation status is anything but none, the default login
                // replaces the configured device login here and for the LED update at the end.
                if (!jobStatus.deviceOperationStatusList[deviceIndex].tpeInstallationStatus.Equals("none"))
                {
                    newlogin = Setting.defaultLogin;
                }
                try
                {
                    int retryProvision = 0;
                    string responseString = string.Empty;

                    DeviceSecurityUCO.ProvisioningConfiguration provisioningConfiguration = new DeviceSecurityUCO.ProvisioningConfiguration();
                    // Up to three tries, five seconds apart, each reading the current provisioning
                    // configuration and then calling EnableProvisioningConfiguration with false;
                    // only the second call's code decides success, and the configuration read is
                    // restored afterwards.
                    do
                    {
                        provisioningConfiguration = TpeInstallUCO.GetProvisioningConfiguration(jobStatus.deviceOperationStatusList[deviceIndex].ipAddress, ref statusCode, newlogin);
                        statusCode = TpeInstallUCO.EnableProvisioningConfiguration(jobStatus.deviceOperationStatusList[deviceIndex].ipAddress, ref responseString, false, newlogin);

                        if (statusCode.Equals(200))
                            break;

                        retryProvision++;
                        Thread.Sleep(5000);
                    } while (retryProvision < 3);

                    if (statusCode.Equals(200))
                    {
                        int retrySSH = 0;
                        // Each try turns SSH off, waits five seconds and turns it on; the disable
                        // result is overwritten, so only the enable call must return 200. Up to
                        // five tries.
                        do
                        {
                            SetSSHConfiguration(deviceIndex, ref statusCode, false, newlogin);
                            Thread.Sleep(5000);
                            SetSSHConfiguration(deviceIndex, ref statusCode, true, newlogin);

                            if (statusCode.Equals(200))
                                break;

                            retrySSH++;
                            Thread.Sleep(5000);
                        } while (retrySSH < 5);

                        if (statusCode.Equals(200))
                        {
                            SCPParameter scpParameter = new SCPParameter();

                            // Cuts the stored address at the port, so host:8443 becomes host; an
                            // address without ":8443" makes Substring throw, which the catch below
                            // reports as LINUX_COMMAND_EXCEPTION.
                            scpParameter.ipv6Address = jobStatus.deviceOperationStatusList[deviceIndex].ipAddress.Substring(0, jobStatus.deviceOperationStatusList[deviceIndex].ipAddress.IndexOf(":8443"));
                            scpParameter.username = Setting.platformAccount.userName;
                            scpParameter.password = Setting.platformAccount.password;
                            scpParameter.localFilePath = filepath;
                            scpParameter.remoteFilePath = "/home/selmeria/" + file;

                            bool pass = false;
                            // Waits ten seconds before every attempt, the first included, so three
                            // failed copies take at least thirty seconds.
                            for (int NumberOfRetries = 3, DelayOnRetry = 10000, i = 1; i <= NumberOfRetries; ++i)
                            {
                                Thread.Sleep(DelayOnRetry);
                                Debug.WriteLine("copy " + scpParameter.ipv6Address + scpParameter.localFilePath);
                                pass = PlatformUCO.CopyPackageToDevice(scpParameter);
                                if (pass) { break; }
                            }

                            if (!pass)
                            {
                                jobStatus.deviceOperationStatusList[deviceIndex].message.key = "COPY_PACKAGE_TO_DEVICE_ERROR";
                                jobStatus.deviceOperationStatusList[deviceIndex].message.value = "[Linux Command] : Can't upload files of Linux command to the target device.";
                                statusCode = 400;
                            }
                            else
                            {
                                // Exit 0 is success and -100 means the run passed
                                // linuxCommand.timeout; any other value, such as -1 from a failed
                                // executable check or an exception, is shown as a number in the
                                // message.
                                var newlinuxResponse = LinuxExecuteFileUCO.RunExecFileAsync(scpParameter, file, linuxCommand);
                                if (newlinuxResponse.exit != 0)
                                {
                                    if (newlinuxResponse.exit == -100)
                                    {
                                        jobStatus.deviceOperationStatusList[deviceIndex].message.key = "WAIT_LINUX_COMMAND_TIMEOUT_ERROR";
                                        jobStatus.deviceOperationStatusList[deviceIndex].message.value = "[Linux Command] : Execuration timeout.";
                                    }
                                    else
                                    {
                                        jobStatus.deviceOperationStatusList[deviceIndex].message.key = "LINUX_COMMAND_RETURN_NONZERO";
                                        jobStatus.deviceOperationStatusList[deviceIndex].message.value = "[Linux Command] :  {" + newlinuxResponse.exit + "}";
                                    }
                                    statusCode = 400;
                                }

                                // The output text is saved whatever the exit code.
                                ExportCSV exportResponse = new ExportCSV(linuxCommandFolder, jobStatus.planId, jobStatus.deviceOperationStatusList[deviceIndex].serialNumber);
                                exportResponse.WriteToTxt(newlinuxResponse.responseString);
                            }
                        }
                        else
                        {
                            jobStatus.deviceOperationStatusList[deviceIndex].message.key = "SET_SSH_ERROR";
                            jobStatus.deviceOperationStatusList[deviceIndex].message.value = "[Linux Command] : Can't enable SSH service on target device.";
                            statusCode = 400;
                        }

                        // Restores the saved schedule setting whether SSH, the copy or the script
                        // succeeded; its code is discarded so it cannot change the result. An
                        // exception earlier in the try skips this call.
                        _ = TpeInstallUCO.EnableProvisioningConfiguration(jobStatus.deviceOperationStatusList[deviceIndex].ipAddress, ref responseString, provisioningConfiguration.schedule.enable, newlogin);
                    }
                    else
                    {
                        // All three provisioning tries failed; statusCode keeps the last non-200
                        // code, so the device fails below.
                        jobStatus.deviceOperationStatusList[deviceIndex].message.key = "DEVICE_DISCONNECT";
                        jobStatus.deviceOperationStatusList[deviceIndex].message.value = "[Linux Command] : Unknown Error - code: TIMEOUT";
                    }

                }
                catch (Exception ex)
                {
                    // Any exception in the provisioning, SSH, copy or run steps fails the device,
                    // with the exception text as its message.
                    statusCode = 400;
                    Debug.WriteLine("Linux Command Exception : {0}", ex);
                    jobStatus.deviceOperationStatusList[deviceIndex].message.key = "LINUX_COMMAND_EXCEPTION";
                    jobStatus.deviceOperationStatusList[deviceIndex].message.value = "[Linux Command] : Unknown Error - Code: {" + ex?.ToString() + "}";
                    Setting.logger.LogEvent("Linux Command Exception : {0}", ex);
                }
            }

            if (statusCode == 200)
            {
                // completedStep counts the device's finished steps across the plan; the message
                // shows it against Setting.allStepCount.
                jobStatus.deviceOperationStatusList[deviceIndex].completedStep++;
                jobStatus.deviceOperationStatusList[deviceIndex].message.value = "[Linux Command] Step " + jobStatus.deviceOperationStatusList[deviceIndex].completedStep + " of " + Setting.allStepCount.ToString() + " is completed.";
                jobStatus.deviceOperationStatusList[deviceIndex].linuxCommandStatus = "succeed";
            }
            else
            {
                // 0 means no step reported a code, which is shown as a timeout.
                if (statusCode == 0)
                {
                    jobStatus.deviceOperationStatusList[deviceIndex].message.key = "DEVICE_DISCONNECT";
                    jobStatus.deviceOperationStatusList[deviceIndex].message.value = "[Linux Command] : Unknown Error - code: TIMEOUT";
                }
                jobStatus.deviceOperationStatusList[deviceIndex].linuxCommandStatus = "failed";
            }

            var deviceOperationStatus = jobStatus.deviceOperationStatusList[deviceIndex];
            if (jobStatus.deviceOperationStatusList[deviceIndex].linuxCommandStatus.Equals("failed"))
                JobUCO.SetJobsSkipped(ref deviceOperationStatus);

            JobUCO.CheckStatusSetLed(ref deviceOperationStatus, newlogin);
            jobStatus.deviceOperationStatusList[deviceIndex].latestUpdatedTime = System.DateTime.UtcNow.ToString("o");
            Setting.exportCSV.WriteToCSV(jobStatus.deviceOperationStatusList[deviceIndex]);
            Debug.WriteLine("[Info]:Linux Command of {0} is {1}\n", new object[] { jobStatus.deviceOperationStatusList[deviceIndex].ipAddress, jobStatus.deviceOperationStatusList[deviceIndex].linuxCommandStatus });
            Setting.logger.LogEvent("[Info]:Linux Command of " + jobStatus.deviceOperationStatusList[deviceIndex].ipAddress + " is " + jobStatus.deviceOperationStatusList[deviceIndex].linuxCommandStatus + "\n");
        }

        /// <summary>
        /// Request shape for the SSH service, an on/off flag and a port.
        /// </summary>
        public class SSHconfiguration
        {
            public bool enable { get; set; }

            public int port { get; set; }
        }
        
        /// <summary>
        /// Sends PUT to the sshserver enable or disable path with an empty body, and
        /// DeviceApi.Execute sets statusCode from the reply; an exception sets 400 instead, so the
        /// caller's retry loop sees a failed try rather than an exception.
        /// </summary>
        private void SetSSHConfiguration(int deviceIndex, ref int statusCode, bool enable, Login deviceLogin)
        {
            try
            {
                string responseString = string.Empty;

                string action = "enable";
                if (!enable) action = "disable";

                DeviceTask deviceTask = new DeviceTask();

                deviceTask.method = "PUT";
                deviceTask.path = "/api/v1/system/services/sshserver/" + action;
                deviceTask.payload = string.Empty;

                DeviceApi deviceApi = new DeviceApi(deviceLogin, jobStatus.deviceOperationStatusList[deviceIndex].ipAddress);

                deviceApi.Execute(deviceTask, ref statusCode, ref responseString);
            }
            catch (System.Exception ex)
            {
                statusCode = 400;
                Debug.WriteLine("Can't enable SSH service on target device. Exception : {0}", ex);
                Setting.logger.LogEvent("Can't enable SSH service on target device. Exception : {0}", ex);
            }
        }
    }
}
