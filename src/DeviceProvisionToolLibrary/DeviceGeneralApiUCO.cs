/*
 * Sets a device's clock and time zone from the host machine. It reads the device's time settings
 * and zone list, picks the first zone whose cca2 matches the host's current region, then sends a
 * PATCH with the host's local time, NTP turned on and the chosen zone. The classes are the JSON
 * shapes Json.NET fills from those replies.
 */
using System;
using System.Diagnostics;
using YamlDotNet.RepresentationModel;
using RestSharp;
using Newtonsoft.Json;
using System.Net.NetworkInformation;
using System.Security.Cryptography.X509Certificates;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using DeviceProvisionToolLibrary;
using System.Globalization;

namespace DeviceProvisionToolLibrary
{
    /// <summary>
    /// DeviceGeneralApiUCO Class for the testling or sending the control message to target devices
    /// </summary>
    public class DeviceGeneralApiUCO
    {
        public class TimeConfiguration
        {
            public string time { get; set; }
        }
        public class Ntp
        {
            public bool enable { get; set; }
            public string source { get; set; }
            public string server { get; set; }
            public bool gpsLongJump { get; set; }
            public int interval { get; set; }
        }
        public class TimeData
        {
            public string type { get; set; }
            public string lastUpdateTime { get; set; }
            public string time { get; set; }
            public string timezone { get; set; }
            public Ntp ntp { get; set; }
        }

        public class TimeRoot
        {
            public TimeData data { get; set; }
        }
        /// <summary>
        /// Dynamically sync time to device.
        /// </summary>
        /// <param name="ipAddress">Get Endpoint information (`Ipv4 Address`)</param>
        public static void SyncTime(string ipAddress, ref int statusCode, ref string responseString,Login deviceLogin)
        {
            try {
                DeviceApi deviceApi = new DeviceApi(deviceLogin,ipAddress);
                DeviceTask deviceTask = new DeviceTask();
                
                deviceTask.path = "/api/v1/device/time";
                deviceTask.method = "GET";
                // statusCode and responseString are shared by all three calls, so the caller sees
                // only the last call's code and body.
                deviceApi.Execute(deviceTask, ref statusCode, ref responseString);
                TimeRoot timeRoot = JsonConvert.DeserializeObject<TimeRoot>(responseString);

                DeviceTask zoneTask = new DeviceTask();
                zoneTask.path = "/api/v1/device/zoneinfo";
                zoneTask.method = "GET";
                deviceApi.Execute(zoneTask, ref statusCode, ref responseString);
                Timezone timezoneRoot = JsonConvert.DeserializeObject<Timezone>(responseString);
                Debug.WriteLine("RegionInfo = " + RegionInfo.CurrentRegion.ToString());

                string timezone = timeRoot.data.timezone;
                for (int i = 0; i < timezoneRoot.data.zone.Count; i++)
                {
                    // RegionInfo.CurrentRegion.Name is a two-letter code such as "US". The first
                    // matching zone wins; if none matches, the device's current zone is kept.
                    if (timezoneRoot.data.zone[i].cca2.Equals(RegionInfo.CurrentRegion.Name))
                    {
                        
                        timezone = timezoneRoot.data.zone[i].name;
                        break;
                    }
                        
                }
                CultureInfo culture = CultureInfo.CreateSpecificCulture("en-US");
                // The "O" format gives round-trip local time including its offset, for example
                // 2000-01-01T09:00:00.0000000+01:00.
                string systemTime = DateTime.Now.ToString("O",culture);
                TimeData newtimeData = timeRoot.data;
                newtimeData.time = systemTime;
                // The device reply must contain an ntp object, or this line throws and the method
                // reports 400.
                newtimeData.ntp.enable = true;
                newtimeData.timezone = timezone;
                string payload = JsonConvert.SerializeObject(newtimeData, Formatting.Indented);
                // The task from the first GET is reused, so the PATCH goes to the same time path.
                deviceTask.payload = payload;
                deviceTask.method = "PATCH";
                deviceApi.Execute(deviceTask, ref statusCode, ref responseString);
                Debug.WriteLine("sync time statusCode = " + statusCode.ToString());
            }
            catch (Exception ex)
            {
                // Any failure, including a missing field in either reply, is reported as 400.
                statusCode = 400;
                System.Diagnostics.Debug.WriteLine("SyncTime Exception : {0}" , ex);
                Setting.logger.LogEvent("SyncTime Exception : {0}", ex);
            }
        }
    }

    /// <summary>
    /// The device's zone list (/api/v1/device/zoneinfo).
    /// </summary>
    public class Timezone
    {
        public TimezoneData data { get; set; }
    }

    public class TimezoneData
    {
        public System.Collections.Generic.List<Zone> zone { get; set; }
    }

    public class Zone
    {
        /// <summary>
        /// This is compared with the host's two-letter region name to choose a zone.
        /// </summary>
        public string cca2 { get; set; }
        public string name { get; set; }
    }
}
