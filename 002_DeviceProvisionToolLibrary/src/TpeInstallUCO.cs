using System;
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
            DeviceSecurityUCO.ProvisioningConfiguration provisioningConfiguration = new DeviceSecurityUCO.ProvisioningConfiguration();
            try
            {
                string responseString = string.Empty;
                DeviceApi deviceApi = new DeviceApi(deviceLogin, ipAddress);
                DeviceTask deviceTask = new DeviceTask();
                deviceTask.method = "GET";
                deviceTask.path = "/api/v1/provisioning";
                deviceApi.Execute(deviceTask, ref statusCode, ref responseString);
                if (statusCode == 200)
                {
                    provisioningConfiguration = JObject.Parse(responseString)["data"].ToObject<DeviceSecurityUCO.ProvisioningConfiguration>();
                }
            }
            catch (Exception ex)
            {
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
    }
}
