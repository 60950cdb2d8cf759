using System;

namespace DeviceProvisionToolLibrary
{
    /// <summary>
    /// A software package the upgrade step fetched from a URL, kept once per URL.
    /// </summary>
    public class SoftwareUpgradeByUrl
    {
        public string url { get; set; }
        public string filePath { get; set; }
    }

    public class SoftwareUpgradeUCO
    {
        public static void GetCurrentFirmwareVersion(string ipAddress, ref int statusCode, ref string softwareVersion, ref string firmwareVersion, Login deviceLogin)
        {
            throw new NotImplementedException("Scanning");
        }

        public static Version GetThingsProVer(string softwareVersion)
        {
            throw new NotImplementedException("Jobs");
        }

        public static int GetWelcome(string ipAddress, Login deviceLogin, int timeout)
        {
            throw new NotImplementedException("Jobs");
        }
    }
}
