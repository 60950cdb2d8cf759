/*
 * Declares the native scan entry points and the struct layout they return. ScanDevice fills a
 * count and a pointer to that many Device structs, which are then released through
 * Device_FreeData. Device uses sequential layout with fixed inline character buffers, so field
 * order and SizeConst values set Marshal.SizeOf and thus the stride ScanDevices walks.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace DeviceProvisionToolLibrary
{
    public partial class DeviceListUCO
    {

        [DllImport("DeviceProvisionToolLib.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
        public static extern void ScanDevice(ref int newlength, ref System.IntPtr ptr, int timeout);

        [DllImport("DeviceProvisionToolLib.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
        public static extern void Device_FreeData(System.IntPtr ptr);

        [StructLayout(LayoutKind.Sequential)]
        public struct Device
        {
            /// <summary>
            /// SizeConst counts characters including the terminator, so ip fits a dotted IPv4 of up
            /// to 15 characters and mac 12 hex digits.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 33)]
            public string firmwarVersion;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
            public string ip;

            public int port;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 13)]
            public string mac;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 41)]
            public string model;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 17)]
            public string sn;
        }
    }

    
    public class PlatformListData
    {
        public int count { get; set; }

        public List<PlatformDevicesItem> data { get; set; }
    }
}
