using System;
using System.Collections.Generic;

namespace DeviceProvisionToolLibrary
{
    public class SCPParameter
    {
        public string ipv6Address { get; set; }
        public string username { get; set; }
        public string password { get; set; }
        public string localFilePath { get; set; }
        public string remoteFilePath { get; set; }
    }

    public class PlatformUCO
    {
        public static bool CopyPackageToDevice(SCPParameter scpParameter)
        {
            throw new NotImplementedException("Jobs");
        }

        public static ReviewDeviceData CheckDeviceFirmware(string planId, List<string> provisioningDevices, List<DeviceInfo> deviceList)
        {
            throw new NotImplementedException("Plan packages");
        }
    }
}
