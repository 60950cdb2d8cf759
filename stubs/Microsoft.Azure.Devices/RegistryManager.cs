// Stand-in for Microsoft.Azure.Devices.RegistryManager (the package is not served here):
// only the three members RegisterToAzureIoTHub calls.
using System;
using System.Threading.Tasks;

namespace Microsoft.Azure.Devices
{
    public class RegistryManager
    {
        public static RegistryManager CreateFromConnectionString(string connectionString)
        {
            return new RegistryManager();
        }

        public Task RemoveDeviceAsync(string deviceId)
        {
            throw new NotImplementedException("Plan apply");
        }

        public Task CloseAsync()
        {
            return Task.CompletedTask;
        }
    }
}
