/*
 * Registers a device with an Azure IoT Hub and then pushes the resulting cloud settings to the
 * device itself. RegisterDevice runs two steps in order on a worker thread.
 * RegisterDeviceToCloudServer reads the hub connection string from the task payload and creates or
 * fetches the hub identity. It also builds the per-device connection string and stores it in the
 * connectionString property. ApplyCloudSettingsToDevice then sends that string to the device's
 * local API, retrying on server errors. Both steps report failures only through the shared message
 * field, which RegisterDevice returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Microsoft.Azure.Devices;
using System.Diagnostics;

namespace DeviceProvisionToolLibrary
{
    /// <summary>
    /// Requirement 
    /// - Using the NewtonSoft to serialize and deserialize 
    /// </summary>
    class RegisterToAzureIoTHub : RegistrationBehavior
    {
        /// <summary>
        /// Shared result of the whole run; each failing step overwrites key and value, so the last
        /// error written wins, and it keeps its defaults when everything succeeds.
        /// </summary>
        public Message message = new Message();
        public string hostname { get; set; }
        public string keyName { get; set; }
        public string key { get; set; }
        /// <summary>
        /// Keeps the hub-level connection string taken from the task payload; deleteDevice needs it
        /// later, while connectionString below is replaced by the per-device string.
        /// </summary>
        public string connectString { get; set; }
        public DeviceTask deviceTask { get; set; }
        public DeviceApi deviceApi { get; set; }
        public DeviceApi iotHubApi { get; set; }
        public Dictionary<string, object> payloadList { get; set; }
        public string connectionString { get; set; }
        /// <summary>
        /// The blocking HTTP work runs inside Task.Run, so callers can await it; the final status
        /// code is discarded and only message reaches the caller.
        /// </summary>
        public async Task<Message> RegisterDevice()
        {
            int statusCode = 0;
            await Task.Run(() =>
            {
                statusCode = RegisterDeviceToCloudServer();
                // Settings are applied only when registration reports 200 or 201; any error path,
                // including the exception path that forces 400, skips this step.
                if (statusCode == 200 || statusCode == 201)
                {
                    // Apply cloud settings to device
                    statusCode = ApplyCloudSettingsToDevice();
                }
            });
            return message;
        }

        /// <summary>
        /// The worker passed here is later replaced by the hub API built in GetConnectString, so
        /// GetApiWorker returns the worker only if registration has not run.
        /// </summary>
        public void InitInfo(DeviceTask deviceTask, DeviceApi deviceApi, DeviceApi worker)
        {
            this.deviceTask = deviceTask;
            this.deviceApi = deviceApi;
            this.iotHubApi = worker;
        }

        /// <summary>
        /// Register device to Azure cloud server
        /// </summary>
        public int RegisterDeviceToCloudServer()
        {
            int statusCode = 0;
            string newDeviceId = string.Empty;
            string method = string.Empty;
            string payload = string.Empty;

            // Throws if the payload lacks a "connectionString" entry; SetProvisionConfiguraion
            // later also reads "authenticationType" from this same dictionary.
            payloadList = JsonConvert.DeserializeObject<Dictionary<string, object>>(deviceTask.payload.ToString());
            // This local shadows the connectionString property, which is set later to the
            // per-device string, not this hub string.
            string connectionString = payloadList["connectionString"].ToString();
            connectString = connectionString;
            string host = string.Empty;
            string name = string.Empty;
            string key = string.Empty;
            // The host, key name and key filled in here become the credentials for the hub REST
            // calls in GetConnectString.
            DeviceRegistrationUCO.SplitConnectString(connectionString, ref host, ref name, ref key);
            this.hostname = host;
            this.keyName = name;
            this.key = key;
            switch (deviceTask.description)
            {
                case "azureIotEdge":
                    // An edge device uses the bare serial number as its ID and starts with a PUT
                    // that creates it with the edge capability set.
                    newDeviceId = deviceApi.deviceInfo.serialNumber;
                    method = "PUT";
                    IotEdgeDevice iotEdgeDevice = new IotEdgeDevice
                    {
                        deviceId = newDeviceId,
                        capabilities = new Capabilities { iotEdge = true }
                    };
                    payload = JsonConvert.SerializeObject(iotEdgeDevice, Formatting.Indented);
                    break;
                case "azureIotHub":
                    string deviceIdTemplate = "{SN}_Dev";
                    // For serial "ABC123" the ID becomes "ABC123_Dev"; hub devices start with a
                    // GET, and creation happens only on the 404 path. Any other description leaves
                    // the ID and method empty.
                    newDeviceId = deviceIdTemplate.Replace("{SN}", deviceApi.deviceInfo.serialNumber);
                    method = "GET";
                    break;
            }

            GetConnectString(ref statusCode, newDeviceId, method, payload);
            return statusCode;
        }

        private void GetConnectString(ref int statusCode, string newDeviceId, string method, string payload)
        {
            try{
                //send task to IoT Hub device
                // GET /devices?top={top}&api-version=2018-06-30
                // PUT /devices/{id}?api-version=2018-06-30
                // POST /devices/{id}?api-version=2018-06-30
                string responsePayload = string.Empty;
                DeviceTask task = new DeviceTask();
                // For "ABC123_Dev" the path becomes "/devices/ABC123_Dev?api-version=2018-06-30";
                // GET, PUT and the retry calls all use the same path.
                task.path = string.Format("/devices/{0}?api-version=2018-06-30", newDeviceId);
                task.method = method;
                task.payload = payload;
                // A fresh hub client is built from the split credentials and stored, replacing
                // whatever InitInfo supplied.
                this.iotHubApi = new DeviceApi(hostname, keyName, key);

                iotHubApi.Execute(task, ref statusCode, ref responsePayload);
                Debug.WriteLine("iotHubApi statusCode = " + statusCode.ToString());

                // A GET that finds no device falls through to a PUT that creates a non-edge
                // device, reusing the same task object.
                if (statusCode == 404)   // The device dosen't exist
                {
                    task.method = "PUT";
                    IotEdgeDevice iotEdgeDevice = new IotEdgeDevice
                    {
                        deviceId = newDeviceId,
                        capabilities = new Capabilities { iotEdge = false }
                    };
                    task.payload = JsonConvert.SerializeObject(iotEdgeDevice, Formatting.Indented);
                    iotHubApi.Execute(task, ref statusCode, ref responsePayload);
                    Debug.WriteLine("iotHubApi retry statusCode = " + statusCode.ToString());

                    Setting.logger.LogEvent("Retrieve the device connection string failed : " + statusCode.ToString() + " " + responsePayload);
                }

                // A PUT on an existing ID returns 409, so the device is fetched with GET instead;
                // the payload is cleared because GET sends no body.
                if (statusCode == 409)   // The device existed
                {
                    task.method = "GET";
                    task.payload = string.Empty;
                    iotHubApi.Execute(task, ref statusCode, ref responsePayload);
                }


                // Only a 200 response is parsed. For host "h", ID "ABC123_Dev" and key "k" the
                // result is "HostName=h;DeviceId=ABC123_Dev;SharedAccessKey=k".
                if (statusCode == 200)
                {
                    IotHubDevice device = JsonConvert.DeserializeObject<IotHubDevice>(responsePayload);
                    string primaryKey = device.authentication.symmetricKey.primaryKey;
                    connectionString = string.Format("HostName={0};DeviceId={1};SharedAccessKey={2}", hostname, newDeviceId, primaryKey);
                }

                if (statusCode != 200 && statusCode != 201)
                {
                    message.key = "AZURE_CONNECTION_STRING_PARSING_ERROR";
                    message.value = "[Cloud Enrollment] The connection string is invalid. Please check it again.";
                }

                // Check this device is over max device at quota status
                if (statusCode == 429 || responsePayload.Contains("allocated quota"))
                {
                    message.key = "IOT_HUB_EXCEEDED_ALLOCATED_QUOTA";
                    message.value = "[Cloud Enrollment] Azure Iot Hub: Total number of messages on the IoT Hub exceeded the allocated quota. Increase units for this hub to increase the quota";
                }


            } catch(Exception) {
                // Both calls and the parsing of the response can throw, including a null
                // authentication block. The message then holds a general retrieval error, and the
                // settings are not applied.
                message.key = "AZURE_GET_DEVICE_CONNECTION_STRING_ERROR";
                message.value = "[Cloud Enrollment] Failed to retrieve the connection string.";
                Debug.WriteLine("Retrieve the device connection string failed : {0}", statusCode);
                Setting.logger.LogEvent("Failed to retrieve the connection string. : {0}", statusCode);
                // Forcing 400 makes RegisterDevice skip ApplyCloudSettingsToDevice.
                statusCode = 400;
            }
        }

        /// <summary>
        /// Apply Cloud Settings To Device
        /// </summary>
        public int ApplyCloudSettingsToDevice()
        {
            int statusCode = 0;
            string responsePayload = string.Empty;
            DeviceTask task = new DeviceTask();
            string payload = string.Empty;

            switch (deviceTask.description)
            {
                case "azureIotEdge":
                    // The configuration reads the connectionString property, so GetConnectString
                    // must have set it before this runs.
                    ProvisioningEdgeConfiguration edgeConfiguration = SetProvisionEdgeConfiguraion();
                    payload = JsonConvert.SerializeObject(edgeConfiguration, Newtonsoft.Json.Formatting.Indented);
                    task.path = "/api/v1/azure-iotedge";
                    task.method = "PATCH";
                    break;
                case "azureIotHub":
                    task.path = "/api/v1/azure-device";
                    ProvisioningConfiguration configuration = SetProvisionConfiguraion();
                    payload = JsonConvert.SerializeObject(configuration, Newtonsoft.Json.Formatting.Indented);
                    task.method = "PUT";
                    break;
            }

            // Retries while the status is 500 or still 0, up to 31 calls in total. The 5-second
            // wait follows every call except the 31st, so the loop can block for about two and a
            // half minutes.
            int retryCount = 0;
            task.payload = payload;
            do
            {
                deviceApi.Execute(task, ref statusCode, ref responsePayload);
                Debug.WriteLine("provision iot device statusCode = " + statusCode.ToString());
                retryCount++;

                if (retryCount > 30)
                {
                    break;
                }
                Thread.Sleep(5000); // wait 5 sec for retry send request

            } while (statusCode == 500 || statusCode == 0);


            // Any result other than 200 or 201 after the loop, including a last 500 or 0, counts
            // as a failure.
            if (statusCode != 200 && statusCode != 201)
            {
                if (deviceTask.description.Equals("azureIotHub"))
                {
                    message.key = "AZURE_IOT_HUB_DEVICE_ERROR";
                    message.value = "[Cloud Enrollment] Failed to set the IoT Hub device symmetric key";
                }
                else
                {
                    message.key = "AZURE_IOT_EDGE_DEVICE_SYMMETRICKEY_ERROR";
                    message.value = "[Cloud Enrollment] Failed to set the IoT Edge device symmetric key";
                    // The returned code now reflects the deletion (200 or 403), not the failed
                    // settings call.
                    statusCode = this.deleteDevice(connectString,deviceApi.deviceInfo.serialNumber);
                }

            }
            return statusCode;
        }

        /// <summary>
        /// The value is serialized as the PATCH body for /api/v1/azure-iotedge. The property names
        /// become the JSON keys, so renaming them changes what the device receives.
        /// </summary>
        private ProvisioningEdgeConfiguration SetProvisionEdgeConfiguraion()
        {
            ProvisioningEdge provisioning = new ProvisioningEdge();
            provisioning.enable = true;
            provisioning.source = "manual";  // dps/manual
            // This is the per-device string built in GetConnectString; it stays null if that step
            // never parsed a 200 response.
            provisioning.connectionString = connectionString;

            DownstreamCerts downstreamCerts = new DownstreamCerts();
            downstreamCerts.mode = "selmeria";

            ProvisioningEdgeConfiguration edgeConfiguration = new ProvisioningEdgeConfiguration();
            edgeConfiguration.provisioning = provisioning;
            edgeConfiguration.downstreamCerts = downstreamCerts;

            return edgeConfiguration;
        }

        /// <summary>
        /// Builds the PUT body for /api/v1/azure-device. It enables twin support with a 60
        /// keep-alive over mqtt, and takes the authentication type unchanged from the task payload.
        /// </summary>
        private ProvisioningConfiguration SetProvisionConfiguraion()
        {
            Provisioning provisioning = new Provisioning();
            provisioning.enable = true;
            // Throws if the payload has no "authenticationType" entry; this exception is not
            // caught inside ApplyCloudSettingsToDevice.
            provisioning.authenticationType = payloadList["authenticationType"].ToString();  // 1(symmetric key) / 2(manually set x509 key Fingerprint) / 3(managed by TPM)
            provisioning.supportTwin = true;
            provisioning.connectionString = connectionString;
            provisioning.keepAlive = 60;
            Protocol protocol = new Protocol();
            protocol.protocol = "mqtt";  // mqtt/amqps/amqp
            provisioning.protocol = protocol;

            ProvisioningConfiguration configuration = new ProvisioningConfiguration();
            configuration.provisioning = provisioning;
            return configuration;
        }

        /// <summary>
        /// This method needs the hub-level connection string with registry rights, not the
        /// per-device string. Any exception from creating the client or removing the device maps to
        /// 403.
        /// </summary>
        private int deleteDevice(string connectionString, string id)
        {
            int status = 0;
            try
            {
                RegistryManager registryManager =
                    RegistryManager.CreateFromConnectionString(
                        connectionString);

                string deviceId = id;

                // Finally, delete the device
                registryManager.RemoveDeviceAsync(deviceId).GetAwaiter().GetResult();
                registryManager.CloseAsync().GetAwaiter().GetResult();
                // 200 here only means the removal and close calls returned without throwing.
                status = 200;
            }
            catch (Exception)
            {
                status = 403;
            }
            Debug.WriteLine("iotEdge DELETE statusCode = " + status.ToString());
            return status;
        }

        /// <summary>
        /// Returns the hub client built during registration, so callers can reuse it for further
        /// hub calls.
        /// </summary>
        public DeviceApi GetApiWorker()
        {
            return iotHubApi;
        }

        /// <summary>
        /// Mirrors the hub's device JSON for deserialization; of these fields, GetConnectString
        /// reads only authentication.symmetricKey.primaryKey.
        /// </summary>
        public class IotHubDevice
        {
            public string deviceId { get; set; }
            public string generationId { get; set; }
            public string etag { get; set; }
            public string connectionState { get; set; }
            public string status { get; set; }
            public string statusReason { get; set; }
            public string connectionStateUpdatedTime { get; set; }
            public string statusUpdatedTime { get; set; }
            public string lastActivityTime { get; set; }
            public int cloudToDeviceMessageCount { get; set; }
            public Authentication authentication { get; set; }
            public Capabilities capabilities { get; set; }
        }

        /// <summary>
        /// If the hub response has no symmetricKey block, reading primaryKey throws and
        /// GetConnectString reports the general retrieval error.
        /// </summary>
        public class Authentication
        {
            public SymmetricKey symmetricKey { get; set; }
            public X509Thumbprint x509Thumbprint { get; set; }
            public string type { get; set; }
        }

        public class SymmetricKey
        {
            public string primaryKey { get; set; }
            public string secondaryKey { get; set; }
        }

        public class X509Thumbprint
        {
            public string primaryThumbprint { get; set; }
            public string secondaryThumbprint { get; set; }
        }

        /// <summary>
        /// The iotEdge flag decides whether the hub creates the identity as an edge device (true)
        /// or a plain device (false).
        /// </summary>
        public class Capabilities
        {
            public bool iotEdge { get; set; }
        }

        /// <summary>
        /// The request body for creating a device with PUT; it is serialized indented with
        /// Newtonsoft's default naming, so the property names appear as written.
        /// </summary>
        public class IotEdgeDevice
        {
            public string deviceId { get; set; }
            public Capabilities capabilities { get; set; }
        }

        public class ProvisioningConfiguration
        {
            public Provisioning provisioning { get; set; }
        }

        public class Provisioning
        {
            public bool enable { get; set; }
            public string authenticationType { get; set; }
            public bool supportTwin { get; set; }
            public string connectionString { get; set; }
            /// <summary>
            /// Declared as long; SetProvisionConfiguraion always sets it to 60.
            /// </summary>
            public long keepAlive { get; set; }
            public Protocol protocol { get; set; }
        }

        public class ProvisioningEdgeConfiguration
        {
            public ProvisioningEdge provisioning { get; set; }
            public DownstreamCerts downstreamCerts { get; set; }
        }

        public class ProvisioningEdge
        {
            public bool enable { get; set; }
            public string source { get; set; }
            public string connectionString { get; set; }
        }

        /// <summary>
        /// The mode string is always set to a fixed value by SetProvisionEdgeConfiguraion.
        /// </summary>
        public class DownstreamCerts
        {
            public string mode { get; set; }
        }

        /// <summary>
        /// The single property nests the protocol name under a "protocol" key inside the
        /// provisioning object.
        /// </summary>
        public class Protocol
        {
            public string protocol { get; set; }
        }
    }
}
