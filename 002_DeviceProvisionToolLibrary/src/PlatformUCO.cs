using System;
using System.Collections.Generic;
using System.IO;
using Renci.SshNet;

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
        /// <summary>
        /// Uploads localFilePath to remoteFilePath on the device over SCP (port 22, the platform
        /// account); true once the file is copied, false (logged) on any failure.
        /// </summary>
        public static bool CopyPackageToDevice(SCPParameter scpParameter)
        {
            try
            {
                using (ScpClient scpClient = new ScpClient(scpParameter.ipv6Address, 22, scpParameter.username, scpParameter.password))
                {
                    scpClient.ConnectionInfo.Timeout = TimeSpan.FromSeconds(10);
                    scpClient.Connect();
                    using (FileStream fileStream = File.OpenRead(scpParameter.localFilePath))
                    {
                        scpClient.Upload(fileStream, scpParameter.remoteFilePath);
                    }
                    scpClient.Disconnect();
                }
                Setting.logger.LogEvent("[Info]:Copied " + scpParameter.localFilePath + " to " + scpParameter.ipv6Address + ":" + scpParameter.remoteFilePath);
                return true;
            }
            catch (Exception ex)
            {
                Setting.logger.LogEvent("Copy package to device " + scpParameter.ipv6Address + " Exception : {0}", ex);
                return false;
            }
        }

        public static ReviewDeviceData CheckDeviceFirmware(string planId, List<string> provisioningDevices, List<DeviceInfo> deviceList)
        {
            throw new NotImplementedException("Plan packages");
        }
    }
}
