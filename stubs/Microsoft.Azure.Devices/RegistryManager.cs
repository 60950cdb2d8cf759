// Stand-in for Microsoft.Azure.Devices.RegistryManager (the package is not served here):
// only the three members RegisterToAzureIoTHub calls. It deletes the device from the hub of the
// connection string through the hub's REST API (DELETE /devices/{id}), signed with the hub's
// shared access key as DeviceApi.createToken signs the library's own hub calls.
using System;
using System.Net.Http;
using System.Threading.Tasks;
using DeviceProvisionToolLibrary;

namespace Microsoft.Azure.Devices
{
    public class RegistryManager
    {
        private static readonly HttpClient httpClient = new HttpClient();
        private string hostName;
        private string keyName;
        private string key;

        public static RegistryManager CreateFromConnectionString(string connectionString)
        {
            RegistryManager registryManager = new RegistryManager();
            DeviceRegistrationUCO.SplitConnectString(connectionString, ref registryManager.hostName, ref registryManager.keyName, ref registryManager.key);
            if (string.IsNullOrEmpty(registryManager.hostName) || string.IsNullOrEmpty(registryManager.keyName) || string.IsNullOrEmpty(registryManager.key))
            {
                throw new ArgumentException("The connection string needs HostName, SharedAccessKeyName and SharedAccessKey.", nameof(connectionString));
            }
            return registryManager;
        }

        public async Task RemoveDeviceAsync(string deviceId)
        {
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Delete,
                "https://" + hostName + "/devices/" + Uri.EscapeDataString(deviceId) + "?api-version=2018-06-30");
            request.Headers.TryAddWithoutValidation("Authorization", DeviceApi.createToken(hostName, keyName, key, 60));
            request.Headers.TryAddWithoutValidation("If-Match", "\"*\"");
            using (HttpResponseMessage response = await httpClient.SendAsync(request))
            {
                if (!response.IsSuccessStatusCode)
                {
                    throw new InvalidOperationException("Delete device " + deviceId + ": " + (int)response.StatusCode + " " + await response.Content.ReadAsStringAsync());
                }
            }
        }

        public Task CloseAsync()
        {
            return Task.CompletedTask;
        }
    }
}
