/*
 * Finds devices on the network and collects one DeviceInfo per device. ScanDevices calls the
 * native scanner, copies each returned Device struct and starts a BackgroundWorker for it. Each
 * BGW_DoWork logs in over a link-local IPv6 address derived from the MAC, reads versions on
 * success, and adds its record to the shared newdeviceInfoList under Lock. ScanDevices polls that
 * list until it holds deviceCount entries, and LockScan keeps whole scans from overlapping.
 * FindDeviceInfo and SetDeviceList answer lookups from Setting.deviceList and rescan when an
 * address is missing.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading;

namespace DeviceProvisionToolLibrary
{
    public partial class DeviceListUCO
    {
        public static void BGW_DoWork(object sender, DoWorkEventArgs e)
        {
            // The argument list must hold the Device at index 0 and the DeviceLogin at index 1, as
            // ScanDevices builds it.
            List<object> li = e.Argument as List<object>;
            DeviceListUCO.Device newDevices = (DeviceListUCO.Device)li[0];
            DeviceLogin deviceLogin = (DeviceLogin)li[1];
            // Brackets let the IPv6 literal be followed by ":port" in the address strings below.
            string macIPv6 = "[" + ConvertMACToIPV6(newDevices.mac) + "]";

            DeviceInfo deviceInfo = new DeviceInfo();
            deviceInfo.ipv4Address = string.Format("{0}:{1}", newDevices.ip, newDevices.port);
            // This "[fe80::...]:port" string is the key used for login, for the duplicate check
            // below and for lookups in FindDeviceInfo.
            deviceInfo.ipv6Address = string.Format("{0}:{1}", macIPv6, newDevices.port);
            deviceInfo.macAddress = newDevices.mac;
            deviceInfo.modelName = newDevices.model;
            deviceInfo.serialNumber = newDevices.sn;
            deviceInfo.softwareVersion = string.Empty;
            deviceInfo.information = "none";
            string softwareVersion = string.Empty;
            string firmwareVersion = string.Empty;
            int statusCode = 0;
            int count = 0;
            // A 401 stops at once. Codes 0 and 500 are tried up to three times; any other code
            // ends the loop after one try. Only a 200 leaves the device unlocked.
            do
            {
                string token = string.Empty;
                // Each attempt logs in to the auth endpoint at the IPv6 address, and the returned
                // status picks the branch below.
                statusCode = LoginDevice.GetLogin(deviceLogin, deviceInfo.ipv6Address, "/api/v1/auth", ref token);
                if (statusCode == 200)
                {
                    // Versions are read only after a successful login; this call also writes
                    // statusCode, but the break below ends the loop either way.
                    SoftwareUpgradeUCO.GetCurrentFirmwareVersion(deviceInfo.ipv6Address, ref statusCode, ref softwareVersion, ref firmwareVersion, deviceLogin);
                    deviceInfo.firmwareVersion = firmwareVersion;
                    deviceInfo.softwareVersion = softwareVersion;
                    deviceInfo.lockStatus = false;
                    break;
                }
                else if(statusCode == 401)
                {
                    deviceInfo.lockStatus = true;
                    Setting.logger.LogEvent(deviceInfo.ipv4Address + " " + deviceInfo.ipv6Address + " GetLogin statusCode=" + statusCode.ToString());
                    break;
                }
                else if (statusCode == 0 || statusCode ==500)
                {
                    deviceInfo.lockStatus = true;
                    count++;
                    Setting.logger.LogEvent(deviceInfo.ipv4Address + " " + deviceInfo.ipv6Address + " GetLogin statusCode=" + statusCode.ToString());
                }
                else
                {
                    // Any other code also counts as locked, and the loop condition then fails, so
                    // such a device gets a single attempt.
                    deviceInfo.lockStatus = true;
                }
                // Trace for three 0 or 500 replies: count goes 1, 2, 3, and the third makes count
                // > 2, so there are at most three logins.
                if (count > 2)
                {
                    break;
                }

            } while (statusCode == 0 || statusCode == 500);


            // Two workers can yield the same IPv6 string; the later one is dropped and deviceCount
            // lowered so the wait in ScanDevices still ends. Example: 3 devices, two sharing MAC
            // and port, give deviceCount 2 and a list of 2.
            lock (Lock)
            {
                bool found = false;
                for (int i = 0; i < newdeviceInfoList.Count; i++)
                {
                    if (deviceInfo.ipv6Address.Equals(newdeviceInfoList[i].ipv6Address))
                    {
                        found = true;
                        deviceCount--;
                        break;
                    }
                }
                if (!found)
                {
                    newdeviceInfoList.Add(deviceInfo);
                }
            }
            Debug.WriteLine(newdeviceInfoList.Count.ToString() + " ip done= " + newDevices.ip + " statusCode=" + statusCode.ToString());
        }

        /// <summary>
        /// Results of the scan in progress; ScanDevices swaps in a fresh list at each scan and
        /// workers add to it, both only under Lock.
        /// </summary>
        private static List<DeviceInfo> newdeviceInfoList = new List<DeviceInfo>();
        /// <summary>
        /// Number of entries ScanDevices waits for: the native device count, minus one for each
        /// duplicate dropped.
        /// </summary>
        static int deviceCount = 0;

        /// <summary>
        /// Left empty; results reach the caller through newdeviceInfoList, not the worker's
        /// completion event.
        /// </summary>
        public static void worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
        }
        private static readonly object Lock = new object();
        /// <summary>
        /// Held for a whole scan, so a second ScanDevices call waits instead of resetting the list
        /// and count mid-scan.
        /// </summary>
        private static readonly object LockScan = new object();

        private static void PrintDevices(Device newDevices)
        {
            Console.WriteLine("ip = {0}", newDevices.ip);
            Console.WriteLine("port = {0}", newDevices.port);
            Console.WriteLine("mac = {0}", newDevices.mac);
            Console.WriteLine("model = {0}", newDevices.model);
            Console.WriteLine("sn = {0}", newDevices.sn);
            Console.WriteLine("firmwarVersion = {0}", newDevices.firmwarVersion);
        }

        /// <summary>
        /// Builds a link-local address the modified EUI-64 way: strip separators, insert fffe in
        /// the middle, flip the 0x02 bit of the first byte, prefix fe80:: and group by four hex
        /// digits. Example: 00:90:E8:11:22:33 gives 0090E8fffe112233, then 0x00^2 = 2, ending as
        /// fe80::290:E8ff:fe11:2233.
        /// </summary>
        private static string ConvertMACToIPV6(string mac)
        {
            string interfaceId = Regex.Replace(mac, "[:-]", string.Empty);

            // Inserted after the first six hex digits, that is after the first three bytes; a MAC
            // with fewer than six digits makes Insert throw.
            interfaceId = interfaceId.Insert(6, "fffe");
            int VALUE = Convert.ToInt32(interfaceId.Substring(0, 2), 16);
            int BIT07 = 2;
            int result = VALUE ^ BIT07;

            // ToString("X") adds no zero padding, so a flipped first byte below 0x10 becomes one
            // digit and the id only 15 digits long.
            string resultString = result.ToString("X");

            interfaceId = resultString + interfaceId.Substring(2);

            string temp = string.Empty;
            // A leading '0' means a first byte of 0x00 to 0x0F, which stays below 0x10 after the
            // flip and so is the one-digit case; the first group takes three digits so the rest
            // still split into fours.
            if (mac[0] == '0')// 前綴是0,補上fe80::
            {
                temp += "fe80::" + interfaceId.Substring(0, 3) + ":";
                temp = (temp + Regex.Replace(interfaceId.Substring(3), ".{4}", "${0}:")).TrimEnd(':');
            }
            else
            {
                temp = ("fe80::" + Regex.Replace(interfaceId, ".{4}", "${0}:")).TrimEnd(':');
            }

            // Drops one zero that follows each colon, for example fe11:0a22 becomes fe11:a22.
            temp = Regex.Replace(temp, ":0", ":");
            return temp;
        }

        /// <summary>
        /// Matches ip against each cached ipv6Address and returns that cached instance itself; with
        /// no list or no match, a full rescan runs through SetDeviceList. A device still not found
        /// yields a new, empty DeviceInfo.
        /// </summary>
        public static DeviceInfo FindDeviceInfo(string ip, Login deviceLogin)
        {
            DeviceInfo retDeviceInfo = new DeviceInfo();
            if (Setting.deviceList != null)
            {
                bool ipSearched = false;
                for (int i = 0; i < Setting.deviceList.Count; i++)
                {
                    if (Setting.deviceList[i].ipv6Address.Equals(ip))
                    {
                        ipSearched = true;
                        retDeviceInfo = Setting.deviceList[i];
                        break;
                    }
                }
                if (!ipSearched)
                    SetDeviceList(ip, ref retDeviceInfo, deviceLogin);
            }
            else
            {
                SetDeviceList(ip, ref retDeviceInfo, deviceLogin);
            }
            return retDeviceInfo;
        }

        /// <summary>
        /// Scans with the native library, then logs in to each device found on its own worker and
        /// returns the devices once every worker has reported.
        /// </summary>
        public static void ScanDevices(ref List<DeviceInfo> deviceInfoList, string userName, string password, int timeout)
        {
            lock (LockScan)
            {
                int length = 0;
                IntPtr ptr = IntPtr.Zero;
                // The native call sets length and points ptr at a block of that many Device
                // structs.
                ScanDevice(ref length, ref ptr, timeout);
                DeviceLogin deviceLogin = new DeviceLogin { acceptEULA = true, name = userName, password = password };
                lock (Lock)
                {
                    // Reset before any worker starts, so no result lands in an earlier scan's
                    // list.
                    newdeviceInfoList = new List<DeviceInfo>();
                    deviceCount = length;
                }
                // Stride between structs, which holds only while the Device layout matches the
                // native one.
                int size = Marshal.SizeOf(typeof(Device));
                for (int i = 0; i < length; i++)
                {
                    // Each struct is copied into a managed value before its worker starts, which
                    // lets the native block be freed right after the loop.
                    Device device = Marshal.PtrToStructure<Device>(IntPtr.Add(ptr, i * size));
                    PrintDevices(device);
                    BackgroundWorker worker = new BackgroundWorker();
                    worker.DoWork += new DoWorkEventHandler(BGW_DoWork);
                    worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(worker_RunWorkerCompleted);
                    worker.RunWorkerAsync(new List<object> { device, deviceLogin });
                }
                Device_FreeData(ptr);
                // Polls every 200 ms and leaves only once the list reaches deviceCount; with
                // length 0 that happens on the first check.
                while (true)
                {
                    lock (Lock)
                    {
                        if (newdeviceInfoList.Count >= deviceCount)
                        {
                            // The caller gets the same list object the workers filled.
                            deviceInfoList = newdeviceInfoList;
                            break;
                        }
                    }
                    Thread.Sleep(200);
                }
            }
        }

        /// <summary>
        /// The Login must be a DeviceLogin or the cast throws. Rescans with a timeout of 10, keeps
        /// the last entry whose ipv6Address equals ip, and replaces Setting.deviceList with the new
        /// scan even when nothing matched.
        /// </summary>
        public static void SetDeviceList(string ip, ref DeviceInfo deviceInfo, Login deviceLogin)
        {
            DeviceLogin deviceAccount = (DeviceLogin)deviceLogin;
            List<DeviceInfo> returnDevicesList = new List<DeviceInfo>();
            ScanDevices(ref returnDevicesList, deviceAccount.name, deviceAccount.password, 10);
            for (int i = 0; i < returnDevicesList.Count; i++)
            {
                if (returnDevicesList[i].ipv6Address.Equals(ip))
                {
                    deviceInfo = returnDevicesList[i];
                }
            }
            Setting.deviceList = returnDevicesList;
        }
    }
}
