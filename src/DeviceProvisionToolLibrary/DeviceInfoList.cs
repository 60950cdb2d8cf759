/*
 * Plain data shapes for device scanning: DeviceInfo records one device's addresses, model, serial,
 * versions and lock state, ParameterForDeviceScanning carries scan credentials and a timeout, and
 * DeviceInfoList pairs a count with a list of DeviceInfo.
 */
using System.Collections.Generic;

namespace DeviceProvisionToolLibrary
{
    public class DeviceInfo
    {
        public string modelName { get; set; }
        /// <summary>
        /// Scanning sets this false only when a login to the device returned 200, and true for
        /// every other status.
        /// </summary>
        public bool lockStatus { get; set; }
        /// <summary>
        /// Scanning stores "ip:port" here, not a bare address.
        /// </summary>
        public string ipv4Address { get; set; }
        public string ipv6Address { get; set; }
        public string macAddress { get; set; }
        public string serialNumber { get; set; }
        public string softwareVersion { get; set; }
        public string firmwareVersion { get; set; }
        public string information { get; set; }
    }

    public class ParameterForDeviceScanning
    {
        public string userName { get; set; }
        public string password { get; set; }
        public int timeout { get; set; }
    }

    public class DeviceMacAddress
    {
        public string macAddress { get; set; }
    }

    public class DeviceInfoList
    {
        public int count { get; set; }

        public List<DeviceInfo> data { get; set; }
    }

}
