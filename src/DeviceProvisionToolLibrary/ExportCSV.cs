/*
 * Appends device status rows or free text lines to a file named after a plan id. Creating an
 * instance deletes any file already at that path. One static lock serialises the writes from all
 * instances, whichever file they target.
 */
using System.IO;
using System.Threading;

namespace DeviceProvisionToolLibrary
{
    public class ExportCSV
    {
        public ExportCSV()
        {

        }

        /// <summary>
        /// Static, so a single lock is shared by every instance and every file.
        /// </summary>
        private static readonly object LockFile = new object();

        public string FilePath { get; set; }
        public string FileName { get; set; }
        public string CsvPath { get; set; }

        public ExportCSV(string planId)
        {
            // Writes to <planId>.csv under Setting.loadPlanPath.
            CsvPath = Path.GetFullPath(Path.Combine(Setting.loadPlanPath, (planId + ".csv")));
            if (File.Exists(CsvPath))
            {
                File.Delete(CsvPath);
            }
        }

        public ExportCSV(string path, string planId, string serialNumber)
        {
            // Writes to <planId>_<serialNumber>.txt under the given directory.
            CsvPath = Path.GetFullPath(Path.Combine(path, (planId + "_" + serialNumber + ".txt")));
            if (File.Exists(CsvPath))
            {
                File.Delete(CsvPath);
            }
        }

        public void WriteToCSV(DeviceOperationStatusList item)
        {
            lock (LockFile)
            {
                using (StreamWriter sw = new StreamWriter(CsvPath, true))
                {
                    // A null item writes the header row, whose 13 columns match the order of the
                    // fields in the data row below.
                    if (item == null)
                        sw.WriteLine("Model Name,Serial No.,Software Version,TPEInstallStatus Status,SoftwareUpgrade Status,Configuration Status,Registration Status,Linux Command Status,Security Status,Status,IPv6,MAC Address,Last Updated Time");
                    else
                        sw.WriteLine(item.modelName + "," + item.serialNumber + "," + item.softwareVersion + "," + item.tpeInstallationStatus + "," + item.softwareUpgradeStatus + "," + item.configurationStatus + "," + item.registrationStatus + "," + item.linuxCommandStatus + "," + item.securityStatus + "," + item.overallStatus + "," + item.ipAddress + "," + item.macAddress + "," + item.latestUpdatedTime);
                    sw.Close();
                }
            }
            // The 100 ms pause comes after the lock is released, so it slows only the calling
            // thread.
            Thread.Sleep(100);
        }

        public void WriteToTxt(string text)
        {
            lock (LockFile)
            {
                using (StreamWriter sw = new StreamWriter(CsvPath, true))
                {
                    sw.WriteLine(text);
                    // This pause is inside the lock, so the lock stays held for at least 100 ms
                    // per line and other writers wait.
                    Thread.Sleep(100);
                }
            }
        }
    }
}
