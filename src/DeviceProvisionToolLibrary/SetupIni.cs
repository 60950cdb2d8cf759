/*
 * Reads and writes INI entries through the Win32 profile-string functions in kernel32, so it works
 * only on Windows. Each operation comes in two forms. One resolves inipath against the application
 * base directory on every call; the other uses the filePath given to the constructor.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.IO;

namespace DeviceProvisionToolLibrary
{
    public class SetupIni
    {
        public string path;
        public string filePath;
        [DllImport("kernel32", CharSet = CharSet.Unicode)]
        static extern long WritePrivateProfileString(string section, string key, string val, string filePath);

        [DllImport("kernel32", CharSet = CharSet.Unicode)]
        static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);

        public SetupIni()
    	{
    	}

    	public SetupIni(string filePath)
        {
            this.filePath = filePath;
        }

        /// <summary>
        /// Path.Combine lets an absolute inipath replace the base directory. The resolved path is
        /// also left in the path field.
        /// </summary>
        public void IniWriteValue(string Section, string Key, string Value, string inipath)
        {
            path = AppDomain.CurrentDomain.BaseDirectory;
            path = Path.GetFullPath(Path.Combine(path, inipath));
            WritePrivateProfileString(Section, Key, Value, path);
        }

        public void IniWriteValue(string Section, string Key, string Value)
        {
            WritePrivateProfileString(Section, Key, Value, filePath);
        }

        public string IniReadValue(string Section, string Key, string inipath)
        {
            path = AppDomain.CurrentDomain.BaseDirectory;
            path = Path.GetFullPath(Path.Combine(path, inipath));
            StringBuilder temp = new StringBuilder(255);
            // Reads into a 255-character buffer, so longer values come back truncated. A missing
            // section or key yields the empty default.
            int i = GetPrivateProfileString(Section, Key, "", temp, 255, path);
            return temp.ToString();
        }

        public string IniReadValue(string Section, string Key)
        {
            StringBuilder temp = new StringBuilder(255);
            // Same buffer limit and empty default as the inipath overload, but the file comes from
            // the constructor's filePath.
            int i = GetPrivateProfileString(Section, Key, "", temp, 255, filePath);
            return temp.ToString();
        }
    }
}
