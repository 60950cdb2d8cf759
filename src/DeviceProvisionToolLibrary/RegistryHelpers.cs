/*
 * Reads values from HKEY_LOCAL_MACHINE, choosing the registry view that matches the OS bitness, so
 * a 32-bit process still sees the 64-bit view on a 64-bit system. GetRegistryValue opens the key
 * through GetRegistryKey and turns a missing key, a missing value or any exception into null.
 */
using System;
using Microsoft.Win32;

namespace DeviceProvisionToolLibrary
{
    public class RegistryHelpers
    {
       
        public static RegistryKey GetRegistryKey()
        {
            return GetRegistryKey(null);
        }

        public static RegistryKey GetRegistryKey(string keyPath)
        {
            var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,
                Environment.Is64BitOperatingSystem
                    ? RegistryView.Registry64
                    : RegistryView.Registry32);
            // A null or empty keyPath returns the hive root. Otherwise OpenSubKey gives null for a
            // missing key, which the caller has to check.
            return string.IsNullOrEmpty(keyPath)
                ? root
                : root.OpenSubKey(keyPath);
        }

        public static object GetRegistryValue(string keyPath, string keyName)
        {
            object value = null;
            try
            {
                using RegistryKey Key = GetRegistryKey(keyPath);
                if (Key != null)
                    value = Key.GetValue(keyName);
            }
            catch (System.Exception)
            {
                value = null;
            }
            return value;
        }
    }
}
