/*
 * Runs the configuration-import step of a provisioning job across many devices, keeping each
 * device's progress in the shared jobStatus list. The constructor selects the status entries that
 * match the job's IP list and marks them pending. ImportConfiguration(string) then reads the
 * payload, checks that the file exists, and polls every 5 seconds, starting one BackgroundWorker
 * for each device whose software-upgrade and TPE steps JobUCO.GetStatus accepts. Each worker runs
 * BGW_ConfigurationImport, which enables provisioning, uploads the file through the static
 * ImportConfiguration, applies it through ApplyConfiguration, waits for the device and records the
 * outcome in a CSV row. The static ExportConfiguration and RequestConfigurationFile download a
 * device's configuration to a local file.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using YamlDotNet.RepresentationModel;

namespace DeviceProvisionToolLibrary
{
    /// <summary>
    /// ConfigurationUCO Class for the import configuration.
    /// </summary>
    public class ConfigurationUCO
    {
        /// <summary>
        /// Valid JobStatus to store the information for the jobs
        /// </summary>
        public JobStatus jobStatus { get; set; }
        /// <summary>
        /// Valid configurationOfJobs to store the information for the configuration
        /// e.g. IP Adress
        /// </summary>
        public ConfigurationOfJobs configurationOfJobs { get; set; }
        /// <summary>
        /// Valid configuration to store the configuration information
        /// </summary>
        public Configuration configuration { get; set; }
        /// <summary>
        /// Import config response
        /// </summary>
        public class ImportConfigData
        {
            public string fileName { get; set; }
            public int fileSize { get; set; }
            /// <summary>
            /// The device's reply to the upload is deserialized into this shape. A non-null diff
            /// makes the static ImportConfiguration return 400, whatever the HTTP code was.
            /// </summary>
            public Diff diff { get; set; }
        }
        /// <summary>
        /// The device's present model and tpeversion. They are compared with Imported only to log
        /// mismatches; the result code is decided by diff being present at all.
        /// </summary>
        public class Current
        {
            public string model { get; set; }
            public string tpeversion { get; set; }
        }

        public class Imported
        {
            public string model { get; set; }
            public string tpeversion { get; set; }
        }

        public class Diff
        {
            public Imported imported { get; set; }
            public Current current { get; set; }
        }

        /// <summary>
        /// Top-level reply shape. If data is missing, reading data.diff throws inside the try
        /// block, and the upload is reported as 400.
        /// </summary>
        public class ImportConfigRoot
        {
            public ImportConfigData data { get; set; }
        }

        /// <summary>
        /// Variable for tracing the index of device
        /// </summary>
        public int finish { get; set; }
        /// <summary>
        /// Device Count for Provision
        /// </summary>
        public int deviceCount { get; set; }
        /// <summary>
        /// Device Count that specifed in the update firmware configuration text file.
        /// </summary>
        public int jobDeviceCount { get; set; }
        /// <summary>
        /// Device list
        /// </summary>
        public List<int> deviceIndexList { get; set; } 
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="jobStatus">jobStatus is job information of devices.</param>
        /// <param name="configurationOfJobs">configurationOfJobs specifies whether to update the software or to configure the device by config.</param>
        public ConfigurationUCO(JobStatus jobStatus, AbstractJobs configurationOfJobs)
        {
            this.jobStatus = jobStatus;
            // The cast throws InvalidCastException unless the argument really is a
            // ConfigurationOfJobs.
            this.configurationOfJobs = (ConfigurationOfJobs)configurationOfJobs;
            finish = 0;
            // Both counts are taken once here and bound the matching loops below.
            deviceCount = jobStatus.deviceOperationStatusList.Count;
            jobDeviceCount = configurationOfJobs.deviceIpList.Count;
            deviceIndexList = new List<int>();
            // Pairs each job IP with every non-failed status entry of the same address; a device
            // listed twice in the job is added to deviceIndexList once.
            for (int i = 0; i < jobDeviceCount; i++)
            {
                for (int j = 0; j < deviceCount; j++)
                    if (jobStatus.deviceOperationStatusList[j].overallStatus != "failed")
                    {
                        // deviceIndexList holds status-list positions in job-IP order, with no
                        // duplicates. For example, job IPs [A, B] and statuses [B ok, A failed, A
                        // ok] give [2, 0]: index 1 is skipped as failed, A matches 2 and B matches
                        // 0.
                        if (this.configurationOfJobs.deviceIpList[i].Equals(jobStatus.deviceOperationStatusList[j].ipAddress) && !deviceIndexList.Contains(j))
                        {
                            // "pending" is the state the polling loop in ImportConfiguration waits
                            // on before it starts a worker.
                            jobStatus.deviceOperationStatusList[j].configurationStatus = "pending";
                            jobStatus.deviceOperationStatusList[j].latestUpdatedTime = DateTime.UtcNow.ToString("o");
                            deviceIndexList.Add(j);
                        }
                    }
            }
        }

        /// <summary>
        /// File name of the firmwaresetting file
        /// </summary>
        public string file { get; set; }

        /// <summary>
        /// File path of the the firmwaresetting file.
        /// </summary>
        public string filepath { get; set; }


        /// <summary>
        /// To import the configuration file to zip file. 
        /// </summary>
        /// <param name="folderName"></param>
        public async void ImportConfiguration(string folderName)
        {
            FileController.CreateDirectory(folderName);

            // Fills the configuration field; it must run before configuration.enable and
            // configuration.password are read.
            GetPayloadItem(configurationOfJobs.configuration);
            file = configurationOfJobs.configurationFile.FileName;
            // Workers upload from this full path, while the bare file name is used in the apply
            // URL.
            filepath = Path.GetFullPath(Path.Combine(folderName, file));


            // When enable is false, nothing is started and the selected entries stay "pending".
            if (configuration.enable)
            {
                // A missing file fails every selected device and writes one CSV row for each. The
                // method returns before any worker starts.
                if (!File.Exists(filepath))
                {
                    for (int deviceIndex = 0; deviceIndex < deviceIndexList.Count; deviceIndex++)
                    {
                        jobStatus.deviceOperationStatusList[deviceIndexList[deviceIndex]].configurationStatus = "failed";
                        jobStatus.deviceOperationStatusList[deviceIndexList[deviceIndex]].latestUpdatedTime = DateTime.UtcNow.ToString("o");
                        jobStatus.deviceOperationStatusList[deviceIndexList[deviceIndex]].message.key = "CONFIGURATION_FILE_NOT_FOUND";
                        jobStatus.deviceOperationStatusList[deviceIndexList[deviceIndex]].message.value = "[Configuration Import] : Cannot retrieve the configuration file. Check the file location";
                        Setting.exportCSV.WriteToCSV(jobStatus.deviceOperationStatusList[deviceIndexList[deviceIndex]]);
                    }
                    return;
                }
                List<BackgroundWorker> backgroundWorkers = new List<BackgroundWorker>();

                while (true)
                {
                    // Rebuilt on each pass, with one flag per deviceIndexList position, so
                    // createJob[k] and deviceIndexList[k] refer to the same device.
                    List<bool> createJob = new List<bool>();
                    for (int deviceIndex = 0; deviceIndex < deviceIndexList.Count; deviceIndex++)
                    {
                        createJob.Add(false);
                        // A device in any of these states, skipped, none, running, succeed or
                        // failed, is never started in this pass.
                        if (jobStatus.deviceOperationStatusList[deviceIndexList[deviceIndex]].configurationStatus.Equals("skipped"))
                        {
                            createJob[deviceIndex] = false;
                        } 
                        else if (jobStatus.deviceOperationStatusList[deviceIndexList[deviceIndex]].configurationStatus.Equals("none") ||
                        jobStatus.deviceOperationStatusList[deviceIndexList[deviceIndex]].configurationStatus.Equals("running") ||
                        jobStatus.deviceOperationStatusList[deviceIndexList[deviceIndex]].configurationStatus.Equals("succeed") ||
                        jobStatus.deviceOperationStatusList[deviceIndexList[deviceIndex]].configurationStatus.Equals("failed"))
                        {
                            createJob[deviceIndex] = false;
                        }
                        else
                        {
                            // Any other state, such as "pending", becomes startable only when
                            // JobUCO.GetStatus accepts both softwareUpgradeStatus and
                            // tpeInstallationStatus.
                            DeviceOperationStatusList newDeviceOperationStatus = jobStatus.deviceOperationStatusList[deviceIndexList[deviceIndex]];
                            // This local variable hides the finish property; it only combines the
                            // two prerequisite checks.
                            bool finish = true;
                            if (!JobUCO.GetStatus(newDeviceOperationStatus.softwareUpgradeStatus)) finish = false;
                            if (!JobUCO.GetStatus(newDeviceOperationStatus.tpeInstallationStatus)) finish = false;
                            if (finish) 
                            {
                                createJob[deviceIndex] = true; 
                            }
                        }
                    }
                    bool allFinish = true;
                    for (int deviceIndex = 0; deviceIndex < deviceIndexList.Count; deviceIndex++)
                    {

                        if (createJob[deviceIndex])
                        {
                            if (!jobStatus.deviceOperationStatusList[deviceIndexList[deviceIndex]].configurationStatus.Equals("skipped") &&
                            !jobStatus.deviceOperationStatusList[deviceIndexList[deviceIndex]].configurationStatus.Equals("none") &&
                            !jobStatus.deviceOperationStatusList[deviceIndexList[deviceIndex]].configurationStatus.Equals("running") &&
                            !jobStatus.deviceOperationStatusList[deviceIndexList[deviceIndex]].configurationStatus.Equals("succeed") &&
                            !jobStatus.deviceOperationStatusList[deviceIndexList[deviceIndex]].configurationStatus.Equals("failed"))
                            {
                                BackgroundWorker backgroundWorker = new BackgroundWorker();
                                backgroundWorker.DoWork += new DoWorkEventHandler(BGW_ConfigurationImport);
                                // The argument is the status-list index, not the position in
                                // deviceIndexList; BGW_ConfigurationImport reads it back from
                                // e.Argument.
                                backgroundWorker.RunWorkerAsync(deviceIndexList[deviceIndex]);
                                backgroundWorker.WorkerReportsProgress = true;
                                backgroundWorkers.Add(backgroundWorker);
                            }
                        }
                        else if (jobStatus.deviceOperationStatusList[deviceIndexList[deviceIndex]].configurationStatus.Equals("pending"))
                        {
                            allFinish = false;
                        }
                    }
                    // The loop stops once no selected device is waiting in "pending". Workers
                    // already started may still be running when the method returns.
                    if (allFinish) { break; }
                    Thread.Sleep(5000);
                }
            }
        }
        /// <summary>
        /// Get the payload of the job.
        /// </summary>
        /// <param name="payload">Return the detail information of the update configuration</param>
        void GetPayloadItem(dynamic payload)
        {
            configuration = new Configuration();
            // When the payload text does not start with a brace, it is wrapped in braces and its
            // double quotes become single quotes, which Json.NET also accepts. For example,
            // "password": "x", "enable": true becomes {'password': 'x', 'enable': true}.
            string newpayload = Convert.ToString(payload);
            if (!newpayload.StartsWith("{"))
                newpayload = "{" + newpayload.Replace("\"", "'") + "}";

            Dictionary<string, object> mapslist =
                JsonConvert.DeserializeObject<Dictionary<string, object>>(newpayload);
            // Both keys are required: a missing key throws KeyNotFoundException. The enable value
            // must also parse as a boolean text such as "True" or "false".
            configuration.password = mapslist["password"].ToString();
            configuration.enable = bool.Parse(mapslist["enable"].ToString());
        }

        /// <summary>
        /// Main function to corporate the detail of the configeration to each devices.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void BGW_ConfigurationImport(object sender, DoWorkEventArgs e)
        {
            // This is an index into jobStatus.deviceOperationStatusList, as passed to
            // RunWorkerAsync.
            int deviceIndex = (int)e.Argument;


            Debug.WriteLine("[Info]:Prepare to device Import Configeration of" + jobStatus.deviceOperationStatusList[deviceIndex].ipAddress);
            Setting.logger.LogEvent("[Info]:Prepare to device Import Configeration of" + jobStatus.deviceOperationStatusList[deviceIndex].ipAddress);

            // The message key is cleared so that a key from an earlier step does not stay attached
            // to this run.
            jobStatus.deviceOperationStatusList[deviceIndex].message.key = null;
            // The entry is marked running and a CSV row is written before any network call, so the
            // state is recorded even if the device hangs.
            jobStatus.deviceOperationStatusList[deviceIndex].overallStatus = "running";
            jobStatus.deviceOperationStatusList[deviceIndex].configurationStatus = "running";
            jobStatus.deviceOperationStatusList[deviceIndex].latestUpdatedTime = DateTime.UtcNow.ToString("o");
            Setting.exportCSV.WriteToCSV(jobStatus.deviceOperationStatusList[deviceIndex]);

            // The device login is used unless tpeInstallationStatus is anything other than "none",
            // in which case the default login is used.
            Login newlogin = Setting.deviceLogin;
            if (!jobStatus.deviceOperationStatusList[deviceIndex].tpeInstallationStatus.Equals("none"))
            {
                newlogin = Setting.defaultLogin;
            }


            // A null softwareVersion fails the step without contacting the device and marks later
            // jobs skipped. This branch does not call CheckStatusSetLed.
            if (jobStatus.deviceOperationStatusList[deviceIndex].softwareVersion == null)
            {

                jobStatus.deviceOperationStatusList[deviceIndex].message.key = "NO_OPTION_TO_INSTALL_TPE";
                jobStatus.deviceOperationStatusList[deviceIndex].message.value = "[Configuration Import] : Can't proceed the provision plan due to the option of TPE installation is disabled.";

                jobStatus.deviceOperationStatusList[deviceIndex].configurationStatus = "failed";
                DeviceOperationStatusList newdeviceOperationStatus = jobStatus.deviceOperationStatusList[deviceIndex];
                JobUCO.SetJobsSkipped(ref newdeviceOperationStatus);
            }
            else
            {
                // If no call below ever sets this value, it stays 0, which is later reported as
                // DEVICE_DISCONNECT.
                int statusCode = 0;
                try
                {
                    int retryProvision = 0;
                    string responseString = string.Empty;
                    // Up to 3 attempts, with a 5 s pause after each failure, the last one
                    // included. Only EnableProvisioningConfiguration's code decides success; the
                    // status code from GetProvisioningConfiguration is overwritten.
                    do
                    {
                        TpeInstallUCO.GetProvisioningConfiguration(jobStatus.deviceOperationStatusList[deviceIndex].ipAddress, ref statusCode, newlogin);
                        statusCode = TpeInstallUCO.EnableProvisioningConfiguration(jobStatus.deviceOperationStatusList[deviceIndex].ipAddress, ref responseString, false, newlogin);
                        if (statusCode == 200)
                        {
                            break;
                        }
                        else
                        {
                            retryProvision++;
                            Thread.Sleep(5000);
                        }
                    } while (retryProvision < 3);

                    if (statusCode == 200)
                    {
                        // Uploads the file from its full path, with the password taken from the
                        // payload.
                        statusCode = ImportConfiguration(newlogin, jobStatus.deviceOperationStatusList[deviceIndex].ipAddress, filepath, configuration.password);
                        if (statusCode == 200)
                        {
                            int applyConfiguration_retry = 0;
                            // The counter is checked before it is incremented, so failures at
                            // values 0, 1, 2 and 3 retry and the failure at 4 stops. That allows
                            // at most 5 attempts, each failure followed by a 5 s pause.
                            do
                            {
                                statusCode = ApplyConfiguration(newlogin, jobStatus.deviceOperationStatusList[deviceIndex].ipAddress, file);
                                if (statusCode == 200)
                                {
                                    break;
                                }
                                Thread.Sleep(5000);
                                if (applyConfiguration_retry > 3)
                                {
                                    break;
                                }
                                applyConfiguration_retry++;
                            } while (statusCode != 200);
                            if (statusCode == 200)
                            {
                                // Both 200 and 201 count as the device answering within the 60000
                                // limit passed here.
                                int welcome_statusCode = SoftwareUpgradeUCO.GetWelcome(jobStatus.deviceOperationStatusList[deviceIndex].ipAddress, newlogin, 60000);
                                if (welcome_statusCode == 200 || welcome_statusCode == 201)
                                {

                                    // After a 10 s wait, provisioning is re-enabled. Its result is
                                    // not checked, and statusCode stays 200.
                                    Thread.Sleep(10000);
                                    TpeInstallUCO.EnableProvisioningConfiguration(jobStatus.deviceOperationStatusList[deviceIndex].ipAddress, ref responseString, false, newlogin);
                                }
                                else
                                {
                                    // Copying the welcome code makes the step fail below and
                                    // overrides the TIMEOUT message, except when that code is 0.
                                    statusCode = welcome_statusCode;
                                    jobStatus.deviceOperationStatusList[deviceIndex].message.key = "WAIT_REBOOT_TIMEOUT_ERROR";
                                    jobStatus.deviceOperationStatusList[deviceIndex].message.value = "[Configuration Import] : Waiting for device reboot timeout. Please check the connection between ThingsPro Proxy and the target unit.";
                                }
                            }
                            else
                            {
                                jobStatus.deviceOperationStatusList[deviceIndex].message.key = "APPLY_CONFIGURATION_ERROR";
                                jobStatus.deviceOperationStatusList[deviceIndex].message.value = "[Configuration Import] : Failed to apply the configuration file. Please check the password again or whether the target model is same with the source where the configuration file came from.";
                            }
                        }
                        else
                        {
                            jobStatus.deviceOperationStatusList[deviceIndex].message.key = "IMPORT_CONFIGURATION_ERROR";
                            jobStatus.deviceOperationStatusList[deviceIndex].message.value = "[Configuration Import] : Import configuration failed. Please check the integrity of the configuration file.";
                        }
                    }
                    else
                    {
                        jobStatus.deviceOperationStatusList[deviceIndex].message.key = "DEVICE_DISCONNECT";
                        jobStatus.deviceOperationStatusList[deviceIndex].message.value = "[Configuration Import] : Unknown Error - code: TIMEOUT";

                        Setting.logger.LogEvent(jobStatus.deviceOperationStatusList[deviceIndex].ipAddress + "Unknown Error - code: TIMEOUT`");
                    }

                }
                catch (Exception ex)
                {
                    // Exceptions become 400, so they are reported with the exception message
                    // rather than as DEVICE_DISCONNECT.
                    statusCode = 400;
                    Debug.WriteLine("Update Device Configuration Exception : {0}", ex);
                    jobStatus.deviceOperationStatusList[deviceIndex].message.key = "UPDATE_DEVICE_CONFIGURATION_EXCEPTION";
                    jobStatus.deviceOperationStatusList[deviceIndex].message.value = "[Configuration Import] : Unknown Error - Code: {" + ex.ToString() + "} Please refer to the user manul for further information or contact your vendors for further assistance.";
                    Setting.logger.LogEvent("Update Device Configuration Exception : {0}", ex);
                }
                if (statusCode == 200)
                {
                    // For example, with completedStep at 2 and allStepCount at 5, the message
                    // reads "Step 3 of 5 is completed."
                    jobStatus.deviceOperationStatusList[deviceIndex].completedStep++;
                    jobStatus.deviceOperationStatusList[deviceIndex].message.value = "[Configuration Import] Step " + jobStatus.deviceOperationStatusList[deviceIndex].completedStep + " of " + Setting.allStepCount + " is completed.";

                    jobStatus.deviceOperationStatusList[deviceIndex].configurationStatus = "succeed";
                }
                else
                {
                    // A code of 0 means no HTTP status was obtained, so the message is replaced
                    // with the timeout text.
                    if (statusCode == 0)
                    {

                        jobStatus.deviceOperationStatusList[deviceIndex].message.key = "DEVICE_DISCONNECT";
                        jobStatus.deviceOperationStatusList[deviceIndex].message.value = "[Configuration Import] : Unknown Error - code: TIMEOUT";
                    }
                    jobStatus.deviceOperationStatusList[deviceIndex].configurationStatus = "failed";
                }
                // A list element cannot be passed by ref, so a local variable holds it for the
                // JobUCO calls.
                DeviceOperationStatusList deviceOperationStatus = jobStatus.deviceOperationStatusList[deviceIndex];
                // A failure marks the device's later jobs skipped; the LED update runs for both
                // outcomes.
                if (jobStatus.deviceOperationStatusList[deviceIndex].configurationStatus.Equals("failed")) JobUCO.SetJobsSkipped(ref deviceOperationStatus);
                JobUCO.CheckStatusSetLed(ref deviceOperationStatus, newlogin);

            }
            // Both branches end here, with a fresh timestamp, a CSV row and a log entry showing
            // the final configurationStatus.
            jobStatus.deviceOperationStatusList[deviceIndex].latestUpdatedTime = DateTime.UtcNow.ToString("o");
            Setting.exportCSV.WriteToCSV(jobStatus.deviceOperationStatusList[deviceIndex]);
            Debug.WriteLine("[Info]:Import Configeration of {0} is {1}\n", jobStatus.deviceOperationStatusList[deviceIndex].ipAddress, jobStatus.deviceOperationStatusList[deviceIndex].configurationStatus);
            Setting.logger.LogEvent("[Info]:Import Configeration of " + jobStatus.deviceOperationStatusList[deviceIndex].ipAddress + " is " + jobStatus.deviceOperationStatusList[deviceIndex].configurationStatus + "\n");

        }

        /// <summary>
        /// (void) BGW_ProgressChanged(object sender, ProgressChangedEventArgs e)
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private static void BGW_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {

        }

        /// <summary>
        /// (int) ImportConfiguration(Login login, string ipAddress, string fileName, string password) - Import Configuration of Devices
        /// </summary>
        /// <param name="login"></param>
        /// <param name="ipAddress"></param>
        /// <param name="fileName"></param>
        /// <param name="password"></param>
        /// <returns>Get Status code</returns>
        public static int ImportConfiguration(Login login, string ipAddress, string fileName, string password)
        {
            string accessToken = string.Empty;
            // The login result is only printed and then overwritten by the upload's HTTP code, so
            // a failed login shows only through the upload's response.
            int statusCode = LoginDevice.GetLogin(login, ipAddress, "/api/v1/auth", ref accessToken);
            Debug.WriteLine("Login statusCode: {0}", statusCode);

            string baseUrl = string.Empty;

            // This sets the TLS version for the whole process, not just for this request.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            baseUrl = string.Format("https://{0}", ipAddress);
            var deviceClient = new RestSharp.RestClient(baseUrl);
            var deviceRequest = new RestSharp.RestRequest("api/v1/system/configuration", RestSharp.Method.POST);
            deviceRequest.RequestFormat = RestSharp.DataFormat.Json;
            deviceRequest.AddHeader("Content-Type", "multipart/form-data");
            deviceRequest.AddHeader("Authorization", "Bearer " + accessToken);
            // RestSharp reads the file from this path when the request executes.
            deviceRequest.AddFile("file", fileName);
            // Encryption is sent as true only for a non-empty password. The apply flag is sent as
            // false, and ApplyConfiguration is called separately afterwards.
            bool encyption = (password != string.Empty) ? true : false;
            deviceRequest.AddParameter("encryption", encyption);
            deviceRequest.AddParameter("apply", false);
            deviceRequest.AddParameter("password", password);
            var response = deviceClient.Execute(deviceRequest);
            string responseString = response.Content;
            Debug.WriteLine("Response: {0}", responseString);
            statusCode = (int)response.StatusCode;
            //Check response 
            try
            {
                // A body that cannot be parsed, or that lacks the expected fields, lands in the
                // catch block and yields 400.
                ImportConfigRoot importConfigRoot = JsonConvert.DeserializeObject<ImportConfigRoot>(responseString);

                // A present diff always yields 400 after any model or tpeversion mismatch is
                // logged. When there is no diff, the HTTP status code is returned as it is.
                if (importConfigRoot.data.diff != null)
                {
                    if (!importConfigRoot.data.diff.imported.model.Equals(importConfigRoot.data.diff.current.model))
                    {
                        Setting.logger.LogEvent(ipAddress + "ImportConfiguration package " + importConfigRoot.data.diff.imported.model + "not match current model " + importConfigRoot.data.diff.current.model);
                        Debug.WriteLine(ipAddress + "ImportConfiguration package " + importConfigRoot.data.diff.imported.model + "not match current model " + importConfigRoot.data.diff.current.model);
                    }
                    if (!importConfigRoot.data.diff.imported.tpeversion.Equals(importConfigRoot.data.diff.current.tpeversion))
                    {
                        Setting.logger.LogEvent(ipAddress + "ImportConfiguration package tpeversion" + importConfigRoot.data.diff.imported.tpeversion + "not match current tpeversion " + importConfigRoot.data.diff.current.tpeversion);
                        Debug.WriteLine(ipAddress + "ImportConfiguration package tpeversion " + importConfigRoot.data.diff.imported.tpeversion + "not match current tpeversion " + importConfigRoot.data.diff.current.tpeversion);
                    }
                    statusCode = 400;
                }
            }
            catch
            {
                Setting.logger.LogEvent(ipAddress + " ImportConfiguration Error");
                statusCode = 400;
            }
            // This logs the raw HTTP code, which may differ from the adjusted value returned.
            Debug.WriteLine(string.Format("[Info]:Status code = {0}", (int)response.StatusCode));
            return statusCode;
        }

        /// <summary>
        /// (int) ApplyConfiguration(Login login, string ipAddress, string fileName) - Apply Configeration of Devices
        /// </summary>
        /// <param name="login"></param>
        /// <param name="ipAddress"></param>
        /// <param name="fileName"></param>
        /// <returns>Get Status code</returns>
        public static int ApplyConfiguration(Login login, string ipAddress, string fileName)
        {
            string accessToken = string.Empty;
            // As in the upload, the login code is overwritten by the request's code.
            int statusCode = LoginDevice.GetLogin(login, ipAddress, "/api/v1/auth", ref accessToken);
            string baseUrl = string.Empty;

            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            baseUrl = string.Format("https://{0}", ipAddress);
            var deviceClient = new RestSharp.RestClient(baseUrl);
            // The request targets the uploaded file by its bare name, appended to the
            // configuration path.
            var deviceRequest = new RestSharp.RestRequest("api/v1/system/configuration/" + fileName, RestSharp.Method.DELETE);
            deviceRequest.RequestFormat = RestSharp.DataFormat.Json;
            deviceRequest.AddHeader("Content-Type", "multipart/form-data");
            deviceRequest.AddHeader("Authorization", "Bearer " + accessToken);
            var response = deviceClient.Execute(deviceRequest);
            string responseString = response.Content;
            Debug.WriteLine("Response: {0}", responseString);
            statusCode = (int)response.StatusCode;
            // A body containing "file exists" counts as success whatever the HTTP code. A null
            // body would throw here, and BGW_ConfigurationImport's catch would turn that into 400.
            if (responseString.Contains("file exists"))
                statusCode = 200;
            Debug.WriteLine(string.Format("[Info]:Apply Configuration code = {0}", (int)response.StatusCode));
            Setting.logger.LogEvent(string.Format("[Info]:Apply Configuration code = {0}", (int)response.StatusCode));
            return statusCode;
        }

        /// <summary>
        /// (int) ExportConfiguration(Login login, string ipAddress, string fileName) - Export Configeration of Devices
        /// </summary>
        /// <param name="login"></param>
        /// <param name="ipAddress"></param>
        /// <param name="fileName"></param>
        /// <returns>Get Status code</returns>
        public static int ExportConfiguration(Login login, string ipAddress, string fileName)
        {
            string accessToken = string.Empty;
            // The login result is only printed; the return value comes from the download alone.
            int statusCode = LoginDevice.GetLogin(login, ipAddress, "/api/v1/auth", ref accessToken);
            Debug.WriteLine("Login statusCode: {0}", statusCode);

            statusCode = RequestConfigurationFile(accessToken, ipAddress, fileName);
            return statusCode;
        }

        /// <summary>
        /// (int) RequestConfigurationFile(string accessToken, string ipAddress, string fileName) - Request firmware setting of target device
        /// </summary>
        /// <param name="accessToken"></param>
        /// <param name="ipAddress"></param>
        /// <param name="fileName"></param>
        /// <returns>Get Status code</returns>
        public static int RequestConfigurationFile(string accessToken, string ipAddress, string fileName)
        {
            // The value stays 0 when a WebException carries no response, for example on a timeout
            // or a failed connection.
            int statusCode = 0;
            HttpWebResponse firstResponse = null;

            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            string url = "https://" + ipAddress + "/api/v1/system/configuration";
            Stream outStream;
            HttpWebRequest firstRequest = null;
            Debug.WriteLine(string.Format("[Info]:Exporting configuration of {0}", ipAddress));


            try
            {
                // Any failure while building the request, such as a malformed address, returns -1
                // before anything is sent.
                firstRequest = (HttpWebRequest)WebRequest.Create(url);
                firstRequest.Headers.Add("Authorization", "Bearer " + accessToken);
                firstRequest.Method = "GET";
                // Redirects are not followed, so a 3xx reply reaches the else branch and is
                // returned as its own code without saving a file.
                firstRequest.AllowAutoRedirect = false;
            }
            catch (Exception)
            {
                return -1;
            }
            try
            {
                firstResponse = (HttpWebResponse)firstRequest.GetResponse();

                // Only a 200 reply writes the file; other non-error codes are logged and returned.
                if (firstResponse.StatusCode == HttpStatusCode.OK)
                {
                    Debug.WriteLine(string.Format("[Info]:Get first response of {0}...OK", ipAddress));
                    SaveConfigurationFile(fileName, out statusCode, firstResponse, out outStream);
                }
                else
                {
                    Debug.WriteLine(string.Format("[Failed]:Get first response of {0}...Fail(Status code = {1})", ipAddress, (int)firstResponse.StatusCode));
                    Setting.logger.LogEvent(string.Format("[Failed]:Get first response of {0}...Fail(Status code = {1})", ipAddress, (int)firstResponse.StatusCode));
                    statusCode = (int)firstResponse.StatusCode;
                }

            }
            catch (WebException WebEx)
            {
                Debug.WriteLine(string.Format("[Failed]:ExportConfiguration of {0}...Fail", ipAddress));
                Setting.logger.LogEvent(string.Format("[Failed]:ExportConfiguration of {0}...Fail", ipAddress));
                // For an error reply, such as 401 or 404, its status code is returned; without a
                // reply, the result is 0.
                firstResponse = (HttpWebResponse)WebEx.Response;
                statusCode = (firstResponse != null) ? (int)firstResponse.StatusCode : 0;
            }
            // Closing the response here also ends the stream that SaveConfigurationFile read from.
            firstResponse?.Close();
            return statusCode;
        }

        /// <summary>
        /// (void) SaveConfigurationFile(string fileName, out int returnStatus, HttpWebResponse firstResponse, out Stream outStream)
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="returnStatus"></param>
        /// <param name="firstResponse"></param>
        /// <param name="outStream"></param>
        static void SaveConfigurationFile(string fileName, out int returnStatus, HttpWebResponse firstResponse, out Stream outStream)
        {
            // The response body is copied to disk and handed back through outStream; this method
            // does not close it.
            outStream = firstResponse.GetResponseStream();
            // File.Create replaces an existing file with the same name.
            using (Stream fileStream = System.IO.File.Create(fileName))
            {
                outStream.CopyTo(fileStream);
            }
            // Always the response's code, which is 200 on the single path that calls this method.
            returnStatus = (int)firstResponse.StatusCode;
            Debug.WriteLine(string.Format("[Info]:Download configuration file from redirect link"));
        }
    }
}
