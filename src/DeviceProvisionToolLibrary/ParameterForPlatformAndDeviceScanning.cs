/*
 * Data shapes used around device scanning and cloud review. ParameterForPlatformAndDeviceScanning
 * pairs the device credentials and timeout with a platform account, and TpeAndPlatformList wraps
 * scanned DeviceInfo records next to platform device items. ReviewDeviceData splits
 * ReviewDeviceInfo records into eligible and ineligible lists. Message is the key and value pair
 * that RegisterToDLM also fills with its results.
 */
using System.Collections.Generic;

namespace DeviceProvisionToolLibrary
{
    public class PlatformAccount
    {
        public string userName { get; set; }
        public string password { get; set; }
    }
    public class ParameterForPlatformAndDeviceScanning
    {
        public ParameterForDeviceScanning tpeDeviceAccount { get; set; }
        public PlatformAccount platformAccount { get; set; }
    }

    public class PlatformDevicesItem
    {
        public string modelName { get; set; }
        public string ipv6Address { get; set; }
        public string ipv4Address { get; set; }
        public string macAddress { get; set; }

       public string firmwareVersion { get; set; }
        public string serialNumber { get; set; }   
    }

    public class TpeAndPlatformListData
    {
       /// <summary>
       /// Devices found by the local scan, in the same shape ScanDevices returns.
       /// </summary>
       public List<DeviceInfo> tpeDevices { get; set; }
       public List<PlatformDevicesItem> platformDevices { get; set; }
    }

    public class TpeAndPlatformList
    {
        public TpeAndPlatformListData data { get; set; }
    }
    public class ReviewDeviceData
    {
        public ReviewDeviceListData data { get; set; }
    }
    public class ReviewDeviceListData
    {
        public List<ReviewDeviceInfo> IneligibleDevices { get; set; }

        public List<ReviewDeviceInfo> EligibleDevices { get; set; }
    }

    public class ReviewDeviceInfo
    {
        public string modelName { get; set; }
        public string ipv6Address { get; set; }
        public string serialNumber { get; set; }
        public bool tpeInstalled { get; set; }
        public string softwareVersion { get; set; }
        public string firmwareVersion { get; set; }
        public string ExpectedSoftwareVersion { get; set; }
        public Message message { get; set; }
    }

    public class Message
    {
        /// <summary>
        /// RegisterToDLM puts a short code such as DLM_SERVER_ERROR here and the readable text in
        /// value.
        /// </summary>
        public string key { get; set; }
        public string value { get; set; }
    }
}
