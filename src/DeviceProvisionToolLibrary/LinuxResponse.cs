/*
 * Pairs a response string with an integer exit value as two settable properties.
 */
using Renci.SshNet;
using System.Net.NetworkInformation;

namespace DeviceProvisionToolLibrary
{
    public class LinuxResponse
    {
        public string responseString { get; set; }
        public int exit { get; set; }
    }
}
