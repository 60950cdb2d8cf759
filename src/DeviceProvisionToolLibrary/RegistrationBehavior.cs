using System.Threading.Tasks;

namespace DeviceProvisionToolLibrary
{
    /// <summary>
    /// One cloud service a device is enrolled in.
    /// </summary>
    public interface RegistrationBehavior
    {
        Task<Message> RegisterDevice();

        void InitInfo(DeviceTask deviceTask, DeviceApi deviceApi, DeviceApi worker);

        DeviceApi GetApiWorker();
    }
}
