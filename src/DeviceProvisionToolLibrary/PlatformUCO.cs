/*
 * Copies a local file to a device over SCP, and sorts requested device addresses into eligible and
 * ineligible groups against the loaded plan. The copy turns any failure, from connecting to
 * opening the file, into a logged false, so callers only check the result. The review reads the
 * plan from Setting.PlanContent.data and looks each address up in the supplied device list. The
 * first check a device fails decides its message, and a device with no message is eligible.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Renci.SshNet;

namespace DeviceProvisionToolLibrary
{
    /// <summary>
    /// Upload details for one device: the address is used as the SSH host, and the remote path
    /// names where the uploaded stream is written.
    /// </summary>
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
                // The using disposes the client even when Connect or Upload throws, and the catch
                // below then logs the failure and returns false.
                using (ScpClient scpClient = new ScpClient(scpParameter.ipv6Address, 22, scpParameter.username, scpParameter.password))
                {
                    // Set before Connect so that the 10-second limit applies to establishing the
                    // connection.
                    scpClient.ConnectionInfo.Timeout = TimeSpan.FromSeconds(10);
                    scpClient.Connect();
                    // A missing local file makes OpenRead throw after the connection is open; the
                    // exception is caught below, so the result is false.
                    using (FileStream fileStream = File.OpenRead(scpParameter.localFilePath))
                    {
                        scpClient.Upload(fileStream, scpParameter.remoteFilePath);
                    }
                    scpClient.Disconnect();
                }
                // Logged only after the using block has finished, so this line is reached only
                // when the upload completed.
                Setting.logger.LogEvent("[Info]:Copied " + scpParameter.localFilePath + " to " + scpParameter.ipv6Address + ":" + scpParameter.remoteFilePath);
                return true;
            }
            catch (Exception ex)
            {
                Setting.logger.LogEvent("Copy package to device " + scpParameter.ipv6Address + " Exception : {0}", ex);
                return false;
            }
        }

        /// <summary>
        /// Sorts the devices (ipv6Address values of deviceList) into eligible and ineligible for
        /// the loaded plan: a device must be known, of the plan's model, unlocked, and have TPE
        /// unless the plan installs it.
        /// </summary>
        public static ReviewDeviceData CheckDeviceFirmware(string planId, List<string> provisioningDevices, List<DeviceInfo> deviceList)
        {
            // Plan members are read inside the loop, once per requested device; an empty request
            // reads none of them and returns two empty lists.
            SmartPlan plan = Setting.PlanContent.data;
            ReviewDeviceListData review = new ReviewDeviceListData { EligibleDevices = new List<ReviewDeviceInfo>(), IneligibleDevices = new List<ReviewDeviceInfo>() };
            foreach (string ipv6Address in provisioningDevices)
            {
                // The address must match exactly, because string.Equals is ordinal and
                // case-sensitive. An address requested twice produces two review entries.
                DeviceInfo found = deviceList.Find(item => item.ipv6Address.Equals(ipv6Address));
                // An unknown address gets a placeholder holding only the address, so it is still
                // reported, with empty model and versions, in the ineligible list.
                DeviceInfo device = found ?? new DeviceInfo { ipv6Address = ipv6Address };
                // For example, if the plan installs 2.3.0 the expected version is "2.3.0";
                // otherwise it is the device's current softwareVersion.
                ReviewDeviceInfo reviewDevice = new ReviewDeviceInfo
                {
                    modelName = device.modelName,
                    ipv6Address = device.ipv6Address,
                    serialNumber = device.serialNumber,
                    tpeInstalled = !string.IsNullOrEmpty(device.softwareVersion),
                    softwareVersion = device.softwareVersion,
                    firmwareVersion = device.firmwareVersion,
                    ExpectedSoftwareVersion = plan.tpeInstallation.enable ? plan.tpeInstallation.installationVersion : device.softwareVersion
                };
                // The checks run in a fixed order, and only the first failure is recorded. A
                // locked device of the wrong model is therefore reported as a model mismatch.
                if (found == null)
                    reviewDevice.message = new Message { key = "DEVICE_NOT_FOUND", value = "[Review] : The device is not in the device list" };
                else if (!device.modelName.Equals(plan.supportModel.model))
                    reviewDevice.message = new Message { key = "DEVICE_MODEL_NOT_MATCH", value = "[Review] : The device model " + device.modelName + " is not the plan's model " + plan.supportModel.model };
                else if (device.lockStatus)
                    reviewDevice.message = new Message { key = "DEVICE_LOCKED", value = "[Review] : The device is locked" };
                else if (!reviewDevice.tpeInstalled && !plan.tpeInstallation.enable)
                    reviewDevice.message = new Message { key = "TPE_NOT_INSTALLED", value = "[Review] : TPE is not installed and the plan does not install it" };

                if (reviewDevice.message == null)
                    review.EligibleDevices.Add(reviewDevice);
                else
                    review.IneligibleDevices.Add(reviewDevice);
            }
            Setting.logger.LogEvent("Review plan {0}: {1} eligible, {2} ineligible", planId, review.EligibleDevices.Count, review.IneligibleDevices.Count);
            return new ReviewDeviceData { data = review };
        }
    }
}
