/*
 * Enrolls a scanned device with the DLM cloud service and then configures the device for it.
 * InitInfo comes first; RegisterDevice then runs RegisterDeviceToCloudServer on a pool thread,
 * which reads the task payload, picks the environment, lists projects, chooses one by name and
 * posts an enrollment for a certificate, key and device id. On success ApplyCloudSettingsToDevice
 * posts those to the device and patches its connection settings. The steps pass data through
 * instance fields such as payloadList, project, cert and key, and failures are reported in the
 * shared message that RegisterDevice returns.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;

namespace DeviceProvisionToolLibrary
{
    class RegisterToDLM : RegistrationBehavior
    {
        /// <summary>
        /// Static, so the enrollment calls in GetCertandKey run one at a time across every
        /// instance.
        /// </summary>
        private static readonly object Lock = new object();
        public class UserListItem
        {
            public string avatar { get; set; }
            public string email { get; set; }
            public string userId { get; set; }
            public string username { get; set; }
        }

        /// <summary>
        /// One project record; GetProjectList keeps only projectId and name from the server reply.
        /// </summary>
        public class DataItem
        {
            public string createdAt { get; set; }
            public string description { get; set; }
            public string name { get; set; }
            public string projectId { get; set; }
            public string updatedAt { get; set; }
            public List<UserListItem> userList { get; set; }
        }

        public class ProjectInfo
        {
            public int count { get; set; }
            public List<DataItem> data { get; set; }
            public int limit { get; set; }
            public int offset { get; set; }
        }

        /// <summary>
        /// Body posted to the project enroll endpoint, filled from the device's scanned info.
        /// </summary>
        public class EnrollmentData
        {
            public string mac { get; set; }
            public string modelName { get; set; }
            public string serialNumber { get; set; }
        }

        /// <summary>
        /// Enrollment reply: the certificate and private key text go to the device, and the id is
        /// kept in deviceId.
        /// </summary>
        public class EnrollCertPK
        {
            public string deviceId { get; set; }

            public string enrollCert { get; set; }

            public string enrollPK { get; set; }
        }

        public class EnrollResult
        {
            public EnrollCertPK data { get; set; }
        }


        /// <summary>
        /// Taken from the registry on Windows or the settings JSON elsewhere, with prod as the
        /// fallback.
        /// </summary>
        public string environment { get; set; }

        /// <summary>
        /// Body of the POST to the device's /api/v1/dlm, carrying the enrolled certificate and key.
        /// </summary>
        public class DLMConfiguration
        {
            public bool enable { get; set; }

            public int retryDelaySec { get; set; }

            public string cert { get; set; }

            public string certFilename { get; set; }

            public string key { get; set; }

            public string keyFilename { get; set; }
        }

        /// <summary>
        /// Body of the later PATCH; picTarget is the environment name, with dev sent as develop.
        /// </summary>
        public class Connection
        {
            public string picTarget { get; set; }
            public bool enable { get; set; }

            public int retryDelaySec { get; set; }
        }

        public class ConnectionStatus
        {
            public string projectName { get; set; }
            public string projectID { get; set; }
        }

        public class DlmData
        {
            public Connection connection { get; set; }
        }

        public class Certificates
        {
            public string caPkFile { get; set; }


            public string caCertFile { get; set; }

        }

        public class ProjectListItem
        {
            public string id { get; set; }

            public string name { get; set; }
        }

        public class PermissionListItem
        {
            public int id { get; set; }

            public int value { get; set; }
        }

        /// <summary>
        /// Shape of the project list reply read by GetProjectList.
        /// </summary>
        public class ProjectRoot
        {
            public int count { get; set; }
            public List<DataItem> data { get; set; }
            public int limit { get; set; }
            public int maxProject { get; set; }
            public int offset { get; set; }
        }

        public class Error
        {
            public string message { get; set; }

        }

        /// <summary>
        /// Shape of DLM error replies, read to fill message.value.
        /// </summary>
        public class ErrorRoot
        {
            public Error error { get; set; }
        }


    /// <summary>
    /// Its payload JSON supplies email, password, projectName, enableAutoConnect and
    /// reconnectInterval.
    /// </summary>
    public DeviceTask deviceTask { get; set; }

    /// <summary>
    /// Talks to the target device; its deviceInfo supplies the MAC, model and serial for
    /// enrollment.
    /// </summary>
    public DeviceApi deviceApi { get; set; }

    /// <summary>
    /// Talks to the DLM service; it is created in RegisterDeviceToCloudServer, so it is null before
    /// that.
    /// </summary>
    public DeviceApi dlmApiWorker { get; set; }

    public Dictionary<string, object> payloadList { get; set; }

    /// <summary>
    /// Project chosen by name; its projectId is null when no name matched.
    /// </summary>
    public DataItem project { get; set; }

    public DLMConfiguration dLMConfiguration { get; set; }

    public string cert { get; set; }

    public string key { get; set; }

    public string deviceId { get; set; }

    /// <summary>
    /// Outcome returned by RegisterDevice; a run where every step succeeds sets neither key nor
    /// value.
    /// </summary>
    public Message message = new Message();

        public DeviceApi GetApiWorker()
        {
            return dlmApiWorker;
        }

        /// <summary>
        /// Only deviceTask and deviceApi are set here; dlmApiWorker is created later by
        /// RegisterDeviceToCloudServer.
        /// </summary>
        public void InitInfo(DeviceTask deviceTask,DeviceApi deviceApi , DeviceApi worker)
        {
            this.deviceTask = deviceTask;
            this.deviceApi = deviceApi;
        }

        /// <summary>
        /// Runs enrollment and device setup on a pool thread and returns message; an exception
        /// thrown outside the inner try blocks, such as for a missing payload key, surfaces from
        /// the await.
        /// </summary>
        public async Task<Message> RegisterDevice()
        {
            int statusCode = 0;

            await Task.Run(() =>
            {
                // Only 200, 201 or 204 from enrollment moves on to writing settings to the device;
                // any other code leaves the message set inside RegisterDeviceToCloudServer.
                statusCode = RegisterDeviceToCloudServer();
                if (statusCode == 200 || statusCode == 201 || statusCode == 204)
                {
                    statusCode = ApplyCloudSettingsToDevice();
                    // For the device setup only 200 or 201 count as success.
                    if (statusCode != 200 && statusCode != 201)
                    {
                        message.key = "IMPORT_CERTIFICATES_AND_UPDATE_DLM_CONFIGURATION_ERROR";
                        message.value = "[Cloud Enrollment] Selmeria DLM Service: Failed to set the DLM certificate on the target device";
                    }
                }
                else
                {
                }
            });

            return message;
        }

        private int RegisterDeviceToCloudServer()
        {
            int statusCode = 0;
            string responseString = string.Empty;

            // Payload keys are read without checks; a missing email or password throws
            // KeyNotFoundException before the try below.
            payloadList = JsonConvert.DeserializeObject<Dictionary<string, object>>(deviceTask.payload.ToString());
            Login dlmLogin = new DlmLogin
            {
                email = payloadList["email"].ToString(),
                password = payloadList["password"].ToString()
            };
            int index = 0;
            object test = null;
            // Up to three attempts to read the environment setting; on Windows each missing
            // registry value falls back to prod and retries, while a found one ends the loop.
            do
            {
                if (Setting.isWindows)
                {
                    test = RegistryHelpers.GetRegistryValue(@"SOFTWARE\SELMERIA\ThingsProProxy", "DLM");
                    if (test != null)
                    {
                        environment = test.ToString();
                        break;
                    }
                    else
                    {
                        Setting.logger.LogEvent("environment = ");
                        environment = "prod";
                    }
                }
                else
                {
                    // On other platforms environment is the DLM setting of the settings JSON, else prod.
                    EligibleDeviceRoot uco = GetEligibleDeviceUCO.ReadConfig();
                    test = uco.data.DLM;
                    environment = uco.data.DLM ?? "prod";
                }
                index++;
            }while (test == null && index < 3) ;

            Debug.WriteLine("dlmSettings " + environment);
            Setting.logger.LogEvent("dlmSettings environment = " + environment);
            // Each registration builds its own DLM client for the chosen environment and account.
            dlmApiWorker = new DeviceApi(environment, dlmLogin);
            try
            {
                // GetProjectList retries on its own and leaves the last status in statusCode.
                List<DataItem> projectsList = GetProjectList(ref statusCode, ref responseString, dlmApiWorker);
                if (statusCode == 200)
                {
                    GetProject(projectsList);
                    // GetCertandKey overwrites statusCode, so this method returns the enrollment
                    // status.
                    GetCertandKey(ref statusCode, ref responseString);
                }
                else
                {
                    // An empty reply body deserializes to null, which is reported as a
                    // registration in another project.
                    ErrorRoot jsonError = JsonConvert.DeserializeObject<ErrorRoot>(responseString);
                    message.key = "DLM_SERVER_ERROR";
                    if(jsonError == null)
                        message.value = "[Cloud Enrollment] Selmeria DLM Service: " + "The device is already registered in another project";
                    else
                        message.value = "[Cloud Enrollment] Selmeria DLM Service: "+ jsonError.error.message;
                    Setting.logger.LogEvent("GetProjectList statusCode = " + statusCode.ToString());
                }

            }
            catch (Exception)
            {
                statusCode = 400;
                message.key = "DLM_PROJECTID_NULL";
                message.value = "[Cloud Enrollment] Selmeria DLM Service: " + "Get DLM project Exception.";
                Debug.WriteLine("Get DLM project Exception : {0}", responseString);
                Setting.logger.LogEvent("Get DLM project Exception : {0}", responseString);
            }
            return statusCode;
        }
    
        /// <summary>
        /// Posts the certificate and key first, which must answer exactly 200, then patches
        /// connection settings up to three times, 3 s apart. Example: PATCH replies 500, 500, 201
        /// give three tries and return 201; three 500 replies return 500 after about 9 s. A failed
        /// POST returns its own code.
        /// </summary>
        public int ApplyCloudSettingsToDevice()
        {
            int statusCode = 0;

            statusCode = ImportCertificatesAndUpdateDLMconfiguration();
            if (statusCode == 200)
            {
                // Cleared so the retry loop judges only PATCH results.
                statusCode = 0;
                int apply = 0;
                do
                {
                    UpdateDLMconfiguration(ref statusCode);
                    if (statusCode == 200 || statusCode == 201)
                    {
                        break;
                    }
                    Thread.Sleep(3000);
                    apply++;

                } while (statusCode != 200 && statusCode != 201 && apply < 3);

            }

            return statusCode;
        }

        private int ImportCertificatesAndUpdateDLMconfiguration()
        {
            Debug.WriteLine("ImportCertificatesAndUpdateDLMconfiguration");
            int statusCode = 0;
            string responseString = string.Empty;

            // Must run after GetCertandKey, since the body carries the cert and key it stored.
            DeviceTask deviceTask_setCert = new DeviceTask();
            deviceTask_setCert.path = "/api/v1/dlm";
            deviceTask_setCert.method = "POST";

            dLMConfiguration = SetDLMConfiguration();
            deviceTask_setCert.payload = JsonConvert.SerializeObject(dLMConfiguration, Formatting.Indented);
            deviceApi.Execute(deviceTask_setCert, ref statusCode, ref responseString);
            Debug.WriteLine("ImportCertificatesAndUpdateDLMconfiguration statusCode = " + statusCode.ToString());
            // Only failures are logged, together with the reply body.
            if (statusCode != 200)
            {
                Setting.logger.LogEvent(deviceApi.ip + " ImportCertificatesAndUpdateDLMconfiguration statusCode = " + statusCode.ToString());
                Setting.logger.LogEvent(deviceApi.ip + "ImportCertificatesAndUpdateDLMconfiguration responseString = " + responseString);
            }
            
            return statusCode;
        }

        /// <summary>
        /// Resolves the environment again the same way as RegisterDeviceToCloudServer, then patches
        /// the connection settings and returns the result through statusCode. When the environment
        /// is empty, no request is sent and the caller's value stays.
        /// </summary>
        private void UpdateDLMconfiguration(ref int statusCode)
        {
            string responseString = string.Empty;
            int index = 0;
            object test = null;
            do
            {
                if (Setting.isWindows)
                {
                    test = RegistryHelpers.GetRegistryValue(@"SOFTWARE\SELMERIA\ThingsProProxy", "DLM");
                    if (test != null)
                    {
                        environment = test.ToString();
                        break;
                    }
                    else
                    {
                        Setting.logger.LogEvent("environment = ");
                        environment = "prod";
                    }
                }
                else
                {
                    EligibleDeviceRoot uco = GetEligibleDeviceUCO.ReadConfig();
                    test = uco.data.DLM;
                    environment = uco.data.DLM ?? "prod";
                }
                index++;
            } while (test == null && index < 3);
            if (environment != string.Empty && environment != null)
            {
                if (environment.Equals("dev")) environment = "develop";
                DlmData connectionData = new DlmData();
                Connection connection = new Connection();
                connection.picTarget = environment;
                // A JSON boolean arrives as a bool whose ToString gives True or False, which
                // bool.Parse accepts; other text throws FormatException.
                connection.enable = bool.Parse(payloadList["enableAutoConnect"].ToString());
                // A JSON number such as 30 arrives as a long, prints as 30 and parses to 30.
                connection.retryDelaySec = int.Parse(payloadList["reconnectInterval"].ToString());
                connectionData.connection = connection;
                DeviceTask deviceTask_updataDLM = new DeviceTask();
                deviceTask_updataDLM.path = "/api/v1/dlm";
                deviceTask_updataDLM.method = "PATCH";
                deviceTask_updataDLM.payload = JsonConvert.SerializeObject(connectionData, Formatting.Indented);
                deviceApi.Execute(deviceTask_updataDLM, ref statusCode, ref responseString);
                Debug.WriteLine(deviceApi.ip + "UpdateDLMconfiguration statusCode = " + statusCode.ToString());
                Setting.logger.LogEvent(deviceApi.ip + "UpdateDLMconfiguration = " + statusCode.ToString());
            }
        }
        
        /// <summary>
        /// Combines the payload's auto-connect flag and interval with the enrolled cert and key,
        /// under fixed file names on the device.
        /// </summary>
        private DLMConfiguration SetDLMConfiguration()
        {
            DLMConfiguration deviceCertificates = new DLMConfiguration();
            deviceCertificates.enable = bool.Parse(payloadList["enableAutoConnect"].ToString());
            deviceCertificates.retryDelaySec = int.Parse(payloadList["reconnectInterval"].ToString());
            deviceCertificates.cert = cert;
            deviceCertificates.certFilename = "device.crt";
            deviceCertificates.key = key;
            deviceCertificates.keyFilename = "device.key";

            return deviceCertificates;
        }

        /// <summary>
        /// Posts the enrollment and stores cert, key and deviceId on success; any other outcome
        /// sets message, and a missing project or an exception also sets statusCode to 400.
        /// </summary>
        private void GetCertandKey(ref int statusCode, ref string responseString) 
        {
            lock (Lock)
            {
                try
                {
                    if (project.projectId != null)
                    {
                        int index = 0;
                        // Up to four tries with a 3 s pause after each one, a success included;
                        // after four failures index is 4 and the check below ends the loop.
                        do
                        {
                            DeviceTask deviceTask = new DeviceTask();
                            deviceTask.method = "POST";
                            deviceTask.path = string.Format(@"/api/v1/projects/{0}/enroll?mode=text", project.projectId);
                            EnrollmentData enrollmentData = new EnrollmentData();
                            enrollmentData.mac = deviceApi.deviceInfo.macAddress;
                            enrollmentData.modelName = deviceApi.deviceInfo.modelName;
                            enrollmentData.serialNumber = deviceApi.deviceInfo.serialNumber;
                            deviceTask.payload = JsonConvert.SerializeObject(enrollmentData, Formatting.Indented);

                            dlmApiWorker.Execute(deviceTask, ref statusCode, ref responseString);
                            Debug.WriteLine("GetCertandKey statusCode = " + statusCode.ToString());
                            Setting.logger.LogEvent(project.projectId + "GetCertandKey statusCode = " + statusCode.ToString());
                            index++;
                            Thread.Sleep(3000);
                            if (index > 3)
                            {
                                break;
                            }
                        } while (statusCode != 200 && statusCode != 201);
                        if (statusCode == 200 || statusCode == 201)
                        {
                            EnrollResult jsonData = JsonConvert.DeserializeObject<EnrollResult>(responseString);
                            cert = jsonData.data.enrollCert;
                            key = jsonData.data.enrollPK;
                            deviceId = jsonData.data.deviceId;
                        }
                        else
                        {
                            // An error body not in ErrorRoot shape throws here and ends in the
                            // catch below.
                            ErrorRoot jsonError = JsonConvert.DeserializeObject<ErrorRoot>(responseString);
                            message.key = "DLM_SERVER_ERROR";
                            message.value = "[Cloud Enrollment] Selmeria DLM Service: " + jsonError.error.message;

                            // Both server messages are shown as a registration with another
                            // project.
                            if (jsonError.error.message.Equals("MAC address is conflict") || jsonError.error.message.Equals("ProjectId is not match"))
                            {
                                message.value = "[Cloud Enrollment] Selmeria DLM Service: " + "The device is already registered with another project.";
                            }
                            Setting.logger.LogEvent("GetCertandKey statusCode = " + statusCode.ToString() + " " + message.value);
                        }
                    }
                    else
                    {
                        // No project name matched, so GetProject left an item with a null
                        // projectId.
                        statusCode = 400;
                        message.key = "DLM_PROJECTID_NULL";
                        message.value = "DLM project ID is null.";
                        Setting.logger.LogEvent("DLM project ID is null.");
                    }
                }
                catch (Exception e)
                {
                    statusCode = 400;
                    message.key = "DLM_PROJECTID_NULL";
                    message.value = "DLM Get Cert and Key Exception.";
                    Debug.WriteLine("DLM Get Cert and Key Exception : {0}", e);
                }

            }
        }
  
        /// <summary>
        /// Sends up to four GETs, 3 s apart; a 200 or 201 copies each projectId and name and stops
        /// at once. After four failures it returns an empty list, with the last status left in
        /// statusCode.
        /// </summary>
        public static List<DataItem> GetProjectList(ref int statusCode, ref string responseString, DeviceApi dlmApiWorker)
        {
            List<DataItem> dataList = new List<DataItem>();
            DeviceTask deviceTask = new DeviceTask();
            deviceTask.method = "GET";
            deviceTask.path = "/api/v1/projects?type=TPE";
            int getProjectIndex = 0;
            do
            {
                dlmApiWorker.Execute(deviceTask, ref statusCode, ref responseString);
                if (statusCode == 200 || statusCode == 201)
                {
                    ProjectRoot jsonRoot = JsonConvert.DeserializeObject<ProjectRoot>(responseString);
                    List<DataItem> dataArray = jsonRoot.data;
                    for (int i = 0; i < dataArray.Count; i++)
                    {
                        DataItem dateItem = new DataItem
                        {
                            projectId = dataArray[i].projectId,
                            name = dataArray[i].name
                        };
                        dataList.Add(dateItem);
                    }
                    break;
                }
                getProjectIndex++;
                Thread.Sleep(3000);
                if (getProjectIndex > 3)
                {
                    break;
                }
            } while (statusCode != 200 || statusCode == 201);
            
            return dataList;
        }


        /// <summary>
        /// Compares the payload's projectName with each project name; the last match wins, and with
        /// no match project becomes an empty DataItem whose projectId is null.
        /// </summary>
        private void GetProject(List<DataItem> projectList)
        {
            DataItem item = new DataItem();
            for (int i = 0; i < projectList.Count; i++)
            {
                if (payloadList["projectName"].Equals(projectList[i].name))
                {
                    item = projectList[i];
                }
            }
            project = item;
        }

    }
}
