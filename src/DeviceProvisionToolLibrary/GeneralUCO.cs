/*
 * Answers general queries: the host's network interfaces with their IPv4 and IPv6 addresses and
 * MAC address, the TPE or TPP licence text read from file, and model support data. Both model
 * queries read the eligible-device list through GetEligibleModels. That method prefers the copy
 * held in Setting.GeneralEligibleDeviceList and reads the settings file when that copy or its data
 * is missing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace DeviceProvisionToolLibrary
{
    public class GeneralData
    {
        public List<InterfaceData> data { get; set; }
    }

    public class InterfaceData
    {
        public string name { get; set; }
        public List<string> ipv4Address { get; set; }
        public List<string> ipv6Address { get; set; }
        public string macAddress { get; set; }
    }

    public class EULAData
    {
        public string data { get; set; }
    }

    public class TPESupportVersion
    {
        public List<string> data { get; set; }
    }

    public class SupportModelData
    {
        public List<SupportModel> data { get; set; }
    }

    public class GeneralUCO
    {
        public static GeneralData GetGeneral()
        {
            GeneralData generalData = new GeneralData { data = new List<InterfaceData>() };
            foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces())
            {
                InterfaceData interfaceData = new InterfaceData
                {
                    name = networkInterface.Name,
                    ipv4Address = new List<string>(),
                    ipv6Address = new List<string>(),
                    macAddress = networkInterface.GetPhysicalAddress().ToString()
                };
                foreach (UnicastIPAddressInformation address in networkInterface.GetIPProperties().UnicastAddresses)
                {
                    // Addresses of any other family are dropped.
                    if (address.Address.AddressFamily == AddressFamily.InterNetwork)
                        interfaceData.ipv4Address.Add(address.Address.ToString());
                    else if (address.Address.AddressFamily == AddressFamily.InterNetworkV6)
                        interfaceData.ipv6Address.Add(address.Address.ToString());
                }
                generalData.data.Add(interfaceData);
            }
            return generalData;
        }

        public static EULAData GetEULA(string type)
        {
            string path;
            // The type is matched ignoring case, so "TPE" and "tpe" read the same file; any other
            // type throws ArgumentException.
            if ("tpe".Equals(type, StringComparison.OrdinalIgnoreCase))
                path = Setting.TPEEULApath;
            else if ("tpp".Equals(type, StringComparison.OrdinalIgnoreCase))
                path = Setting.TPPEULApath;
            else
                throw new ArgumentException("Unknown EULA type: " + type);
            return new EULAData { data = File.ReadAllText(path) };
        }

        public static TPESupportVersion GetModelTPESupportVersion(string modelName, ref int returnCode)
        {
            // Stays 404, with a null result, when no model group lists the name.
            returnCode = 404;
            foreach (EligibleModel model in GetEligibleModels())
            {
                // Contains on a list matches a whole model name, not part of one; the first
                // matching group wins.
                if (model.modelName.Contains(modelName))
                {
                    returnCode = 200;
                    return new TPESupportVersion { data = model.supportVersion };
                }
            }
            return null;
        }

        public static SupportModelData GetSupportMode()
        {
            SupportModelData supportModelData = new SupportModelData { data = new List<SupportModel>() };
            foreach (EligibleModel model in GetEligibleModels())
            {
                // One entry per model name, each with its group's support mode: a group with two
                // names gives two entries.
                foreach (string name in model.modelName)
                    supportModelData.data.Add(new SupportModel { model = name, supportMode = model.supportMode });
            }
            return supportModelData;
        }

        /// <summary>
        /// The downloaded eligible-device list once there is one, else the local settings.
        /// </summary>
        private static List<EligibleModel> GetEligibleModels()
        {
            EligibleDeviceRoot root = Setting.GeneralEligibleDeviceList;
            // Also checks root.data, which root.data.models below needs.
            if (root == null || root.data == null)
                root = GetEligibleDeviceUCO.ReadConfig();
            return root.data.models;
        }
    }
}
