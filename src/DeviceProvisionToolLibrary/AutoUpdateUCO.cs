/*
 * Runs the application's self-update flow. GetNewVersionInfo picks a repository host from the
 * deployment environment and queries its upgrade endpoint with a client certificate. It stores the
 * offered version, download URL and release-note URL in ThingsProProxy.json, then stamps the check
 * time. GetMessage reads that config back to build the upgrade message, and AutoCheckUpdate
 * repeats the query when auto-check is on and enough days have passed. UpdateNewVersion starts a
 * background worker that downloads and extracts the package, then runs the installer and the
 * updater. Most methods reread the config through GetEligibleDeviceUCO.ReadConfig, and those that
 * change it rewrite the whole file.
 */
using System;
using System.IO;
using Ionic.Zip;
using Newtonsoft.Json;
using System.Net;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading;
using System.Management.Automation;
using System.Text.RegularExpressions;
using RestSharp;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace DeviceProvisionToolLibrary
{
    /// <summary>
    /// Holds no instance state; the members share data only through Setting and the JSON config
    /// file.
    /// </summary>
    public class AutoUpdateUCO
    {
        public AutoUpdateUCO()
        {
        }

        /// <summary>
        /// Returns true when the package folder is ready, whether it was just downloaded and
        /// extracted or was already there. Returns false when no download URL is stored or any step
        /// throws. Example: a URL ending in /package/tpp-1.2.zip saves tpp-1.2.zip in the
        /// auto-update folder and extracts it into a tpp-1.2 subfolder.
        /// </summary>
        private static bool DownloadPackage()
        {
            var result = false;
            // Declared outside the try so the catch block can remove a partly extracted folder.
            var zipFileFolder = string.Empty;
            var getEligibleDevice = GetEligibleDeviceUCO.ReadConfig();
            if (!string.IsNullOrEmpty(getEligibleDevice.data.downloadUrl))
            {
                try
                {
                    var zipFolder = Setting.autoUpdateFolderPath;
                    var zipFilepath = string.Empty;
                    using (var client = new WebClient())
                    {
                        if (!Directory.Exists(zipFolder))
                        {
                            Directory.CreateDirectory(zipFolder);
                        }
                        // Group 1 captures the text between /package/ and .zip, which becomes both
                        // the zip name and the extraction folder name.
                        var re = new Regex("\\/package\\/(.+)\\.zip");
                        var match = re.Match(getEligibleDevice.data.downloadUrl);
                        var zipFilename = match.Groups[1].Value + ".zip";
                        zipFilepath = Path.GetFullPath(Path.Combine(zipFolder, zipFilename));
                        var zipFileNameWithoutExtension = Path.GetFileNameWithoutExtension(zipFilepath);
                        zipFileFolder = Path.GetFullPath(Path.Combine(zipFolder, zipFileNameWithoutExtension));

                        // An existing extraction folder counts as proof the package was already
                        // fetched, so the download is skipped.
                        if (!Directory.Exists(zipFileFolder))
                        {
                            client.DownloadFile(getEligibleDevice.data.downloadUrl, zipFilepath);
                        }
                    }
                    // Extraction runs only when the folder is still absent, so an existing folder
                    // is reused as it is.
                    if (!Directory.Exists(zipFileFolder))
                    {
                        // StatusMessageWriter sends the extraction progress messages to the
                        // console.
                        ReadOptions options = new ReadOptions { StatusMessageWriter = Console.Out };
                        using (var zip = ZipFile.Read(zipFilepath, options))
                        {
                            zip.ExtractAll(zipFileFolder);
                        }

                        // The zip is removed once extracted, so the extracted folder is the only
                        // trace of the package.
                        File.Delete(zipFilepath);

                        // Copies the release-note URL, auto-check flag, last check time and
                        // tutorial flag into SettingFile.json inside the extracted folder.
                        var recordConfig = new RecordConfig();
                        recordConfig.releaseNoteUrl = getEligibleDevice.data.releasenoteUrl;
                        recordConfig.autoCheckSetting = getEligibleDevice.data.autoCheckSetting;
                        recordConfig.lastCheckeTime = getEligibleDevice.data.lastCheckedTime;
                        recordConfig.showTutorial = getEligibleDevice.data.showTutorial;
                        var configPath = Path.GetFullPath(Path.Combine(zipFileFolder, "SettingFile.json"));
                        File.WriteAllText(configPath, JsonConvert.SerializeObject(recordConfig));
                    }
                    result = true;
                }
                catch (Exception ex)
                {
                    Setting.logger.LogEvent("Download new package fail : {0}", ex);
                    // Deletes whatever was extracted before the failure, so the next call will not
                    // mistake a partial folder for a finished one.
                    if (Directory.Exists(zipFileFolder))
                        Directory.Delete(zipFileFolder, true);
                    result = false;
                }

            }
            else
            {
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Sets the state to "upgrade" and returns at once; the download and install run on a
        /// BackgroundWorker thread. The state goes back to "normal" only when the download fails.
        /// </summary>
        public static void UpdateNewVersion()
        {
            Setting.stateData.action = "upgrade";//upgrade(正在更新) normal(平常)
            BackgroundWorker updateWorker = new BackgroundWorker();
            updateWorker.DoWork +=
            new DoWorkEventHandler(Update_DoWork);

            updateWorker.RunWorkerAsync();
        }

        private static void Update_DoWork(object sender, DoWorkEventArgs e)
        {

            // The install steps run only after DownloadPackage reports the package folder is in
            // place.
            if (DownloadPackage())
            {
                Setting.logger.LogEvent("TPP Updating...");
                //ThingsPro Proxy Software Program Updater Install
                Setting.logger.LogEvent("Setting.updaterInstall: " + Setting.updaterInstall);
                Setting.logger.LogEvent("Setting.updaterExe: " + Setting.updaterExe);
                try
                {
                    // msiexec with /i and /quiet installs the package without a UI; RunArgument
                    // blocks until msiexec exits.
                    var argu = "/i \"" + Setting.updaterInstall + "\" /quiet";
                    RunArgument("msiexec", argu);

                    // Waits ten seconds after the installer returns before launching the updater
                    // executable.
                    Thread.Sleep(10000);
                    RunArgument(Setting.updaterExe, "");
                }
                catch (Exception ex)
                {
                    // An exception is only logged and leaves the state at "upgrade".
                    Setting.logger.LogEvent("TPP Update exception: {0}", ex);
                }
            }
            else
            {
                // The failure is recorded in the shared state data for other code to report.
                Setting.stateData.action = "normal";
                Setting.stateData.state = "download package fail";
            }
        }

        /// <summary>
        /// Adds a validation handler that accepts a server certificate only when SSL reports no
        /// policy errors; each call adds another handler.
        /// </summary>
        public static void GetCertificatesAutomatically()
        {
            ServicePointManager.ServerCertificateValidationCallback += (sender, certificate, chain, policyErrors) => policyErrors == SslPolicyErrors.None;
        }

        /// <summary>
        /// Returns the numeric HTTP status of the upgrade query. A 200 stores the offered package
        /// in the config; any other code clears the stored offer. Both paths then stamp the check
        /// time.
        /// </summary>
        public static int GetNewVersionInfo()
        {
            string url_envir = string.Empty;
            string environment = string.Empty;

            int getTimes = 0;
            // On Windows, the loop stops at once when the registry holds a value. Otherwise it
            // defaults to "prod" and retries, up to three reads in all: getTimes goes 1, 2, 3 and
            // the loop breaks with "prod". On other platforms, the DLM value is read from the
            // config and retried the same way while it is null.
            while (true)
            {
                object temp = null;
                if (Setting.isWindows)
                {
                    temp = RegistryHelpers.GetRegistryValue("SOFTWARE\\SELMERIA\\ThingsProProxy", "DLM");
                    if (temp != null)
                    {
                        environment = temp.ToString();
                        break;
                    }
                    else
                    {
                        Setting.logger.LogEvent("environment = ");
                        environment = "prod";
                    }
                }
                else
                {
                    EligibleDeviceRoot eligibleDevice = GetEligibleDeviceUCO.ReadConfig();
                    temp = eligibleDevice.data.DLM;
                    environment = eligibleDevice.data.DLM ?? "prod";
                }

                getTimes = getTimes + 1;
                if (temp != null || getTimes >= 3)
                {
                    break;
                }
            }

            // "dev" and "develop" map to the same host, and any unrecognised value falls back to
            // the "prod" host.
            if (environment.Equals("prod"))
                url_envir = "https://repo.cloud.example";
            else if (environment.Equals("stage"))
                url_envir = "https://repo.stage.example";
            else if (environment.Equals("dev"))
                url_envir = "https://repo.dev.example";
            else if (environment.Equals("develop"))
                url_envir = "https://repo.dev.example";
            else
                url_envir = "https://repo.cloud.example";

            var client = new RestClient(url_envir + "/api/v1/upgrade");

            // These ServicePointManager settings are process-wide, so they also affect other HTTP
            // calls in the process.
            GetCertificatesAutomatically();
            System.Net.ServicePointManager.Expect100Continue = true;
            System.Net.ServicePointManager.DefaultConnectionLimit = 9999;
            System.Net.ServicePointManager.SecurityProtocol =
            SecurityProtocolType.Tls12;

            // The client certificate is loaded from curl/thingspro-proxy.pfx under the application
            // base directory; loading throws if the file is missing.
            var path = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "curl", "thingspro-proxy.pfx"));
            var certificate = new System.Security.Cryptography.X509Certificates.X509Certificate2(path, "<certificate-password>");
            client.ClientCertificates = new System.Security.Cryptography.X509Certificates.X509CertificateCollection { certificate };

            var request = new RestRequest(Method.GET);
            request.RequestFormat = DataFormat.Json;
            request.AddHeader("Content-Type", "application/json");
            request.AddParameter("application/json", ParameterType.RequestBody);
            IRestResponse result = client.Execute(request);
            // The status enum is cast to its numeric value, for example 200 for OK.
            var code = (int)result.StatusCode;
            if (code == 200)
            {
                //新的版本可以更新
                var responseString = result.Content;
                UpdateInfo updateInfo = JsonConvert.DeserializeObject<UpdateInfo>(responseString);

                var eligibleDevice = GetEligibleDeviceUCO.ReadConfig();
                var configPath = Path.GetFullPath(Path.Combine(Setting.BaseDirectoryPath, "ThingsProProxy.json"));
                // Version "2.1.0" with build "45" becomes "2.1.0 (45)"; GetMessage later splits on
                // the space to recover "2.1.0".
                var newPackageVersion = string.Format("{0} ({1})", updateInfo.data.version, updateInfo.data.buildNumber);

                eligibleDevice.data.newPackageVersion = newPackageVersion;
                eligibleDevice.data.downloadUrl = updateInfo.data.downloadUrl;
                eligibleDevice.data.releasenoteUrl = updateInfo.data.releaseNoteUrl;
                // Writes first, then RecordUpgradeDate rereads the file and adds the time.
                // Reversing the order would overwrite the time stamp with this older snapshot.
                File.WriteAllText(configPath, JsonConvert.SerializeObject(eligibleDevice));
                RecordUpgradeDate();
            }
            else
            {
                var responseString = result.Content;
                UpdateInfo updateInfo = JsonConvert.DeserializeObject<UpdateInfo>(responseString);

                var eligibleDevice = GetEligibleDeviceUCO.ReadConfig();
                var configPath = Path.GetFullPath(Path.Combine(Setting.BaseDirectoryPath, "ThingsProProxy.json"));

                // Clearing the offer makes GetMessage report "no-change" unless a release-note URL
                // is set again.
                eligibleDevice.data.newPackageVersion = string.Empty;
                eligibleDevice.data.downloadUrl = string.Empty;
                eligibleDevice.data.releasenoteUrl = string.Empty;

                File.WriteAllText(configPath, JsonConvert.SerializeObject(eligibleDevice));
                RecordUpgradeDate();
            }

            return code;
        }

        /// <summary>
        /// Starts the program through the shell and blocks the caller until that process exits,
        /// then logs.
        /// </summary>
        public static void RunArgument(string filename, string arguments)
        {
            using Process p = new Process();
            p.StartInfo.FileName = filename;
            p.StartInfo.Arguments = arguments;
            p.StartInfo.UseShellExecute = true;

            // With UseShellExecute set, CreateNoWindow has no effect; the Hidden window style is
            // what hides the window.
            p.StartInfo.CreateNoWindow = true;
            p.StartInfo.RedirectStandardOutput = false;
            p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;

            p.Start();
            p.WaitForExit();
            Setting.logger.LogEvent("Process success!");
        }

        /// <summary>
        /// Stores the current local time as a three-letter English month, then the day, year and
        /// 24-hour time. AutoCheckUpdate parses this string back with the same en-US culture.
        /// </summary>
        public static void RecordUpgradeDate()
        {
            var eligibleDevice = GetEligibleDeviceUCO.ReadConfig();
            var configPath = Path.GetFullPath(Path.Combine(Setting.BaseDirectoryPath, "ThingsProProxy.json"));
            //Aug 09, 2020 14:13:08
            var month = DateTime.Now.ToString("MMMM", new System.Globalization.CultureInfo("en-us")).Substring(0, 3);
            // A fixed en-US culture keeps the month abbreviation English, so parsing does not
            // depend on the machine's locale.
            var restOfTimeString = DateTime.Now.ToString(" dd, yyyy HH:mm:ss", new System.Globalization.CultureInfo("en-us"));
            var lastCheckedTime = month + restOfTimeString;

            eligibleDevice.data.lastCheckedTime = lastCheckedTime;
            File.WriteAllText(configPath, JsonConvert.SerializeObject(eligibleDevice));
        }

        /// <summary>
        /// Builds the JSON upgrade message from the stored config: "new-version" when the stored
        /// package version is higher than the current one, "up-to-date" when it is not or when only
        /// a release-note URL is stored, and "no-change" when neither is stored. The release note
        /// is downloaded on each call whenever a URL is stored.
        /// </summary>
        public static string GetMessage()
        {
            /*
            type = new-version(有新版本),up-to-date(最新版本),no-change(連線失敗),disable(auto-check不開)
            */
            tppUpgradeMessageData tppUpgradeMessageData = new tppUpgradeMessageData();

            var eligibleDevice = GetEligibleDeviceUCO.ReadConfig();
            // Keeps the text before the first space, so "2.1.0 (45)" parses as version 2.1.0; text
            // that is not in version form throws.
            var eligibleCurVersion = new Version(eligibleDevice.data.tppVersion.Split(" ")[0]);
            tppUpgradeMessageData.currentVersion = eligibleCurVersion.ToString();
            if (!string.IsNullOrEmpty(eligibleDevice.data.newPackageVersion))
            {
                var eligibleNewVersion = new Version(eligibleDevice.data.newPackageVersion.Split(" ")[0]);
                // Version compares component by component, so 2.10.0 counts as newer than 2.9.0,
                // which a string comparison would get wrong.
                if (eligibleCurVersion < eligibleNewVersion)
                {
                    tppUpgradeMessageData.type = "new-version";
                    tppUpgradeMessageData.newVersion = eligibleNewVersion.ToString();
                }
                else
                {
                    tppUpgradeMessageData.type = "up-to-date";
                    tppUpgradeMessageData.newVersion = string.Empty;
                }

                var releasenoteUrl = eligibleDevice.data.releasenoteUrl;
                var ServerResponseText = string.Empty;
                using (WebClient wc = new WebClient())
                {
                    ServerResponseText = wc.DownloadString(releasenoteUrl);
                }
                CloudRelseaseNote cloudRelseaseNote = JsonConvert.DeserializeObject<CloudRelseaseNote>(ServerResponseText);
                // Only the release-note part of the downloaded JSON is passed on; its version
                // field is not used.
                tppUpgradeMessageData.releaseNote = cloudRelseaseNote.data.newVersion.releaseNote;
            }
            else
            {
                if (!string.IsNullOrEmpty(eligibleDevice.data.releasenoteUrl))
                {
                    tppUpgradeMessageData.type = "up-to-date";
                    tppUpgradeMessageData.newVersion = string.Empty;

                    var releasenoteUrl = eligibleDevice.data.releasenoteUrl;
                    var ServerResponseText = string.Empty;
                    using (WebClient wc = new WebClient())
                    {
                        ServerResponseText = wc.DownloadString(releasenoteUrl);
                    }
                    CloudRelseaseNote cloudRelseaseNote = JsonConvert.DeserializeObject<CloudRelseaseNote>(ServerResponseText);
                    tppUpgradeMessageData.releaseNote = cloudRelseaseNote.data.newVersion.releaseNote;
                }
                else
                {
                    // Nothing is stored to compare or fetch, so both release-note lists stay null.
                    tppUpgradeMessageData.type = "no-change";
                    tppUpgradeMessageData.newVersion = string.Empty;

                    var releaseNote = new relseaseNote();
                    releaseNote.newFeatures = null;
                    releaseNote.bugFixed = null;
                    tppUpgradeMessageData.releaseNote = releaseNote;
                }
            }
            // The close flag is copied from the config whatever the message type.
            tppUpgradeMessageData.closeStatus = eligibleDevice.data.closeStatus;

            tppUpgradeMessage tppUpgradeMessage = new tppUpgradeMessage();
            tppUpgradeMessage.data = tppUpgradeMessageData;
            // The result is wrapped in a data envelope before serialising.
            return JsonConvert.SerializeObject(tppUpgradeMessage);
        }

        /// <summary>
        /// Persists the close flag; AutoCheckUpdate resets it to false after each timed check.
        /// </summary>
        public static void SetCloseStatus(bool status)
        {
            var eligibleDevice = GetEligibleDeviceUCO.ReadConfig();
            var configPath = Path.GetFullPath(Path.Combine(Setting.BaseDirectoryPath, "ThingsProProxy.json"));

            eligibleDevice.data.closeStatus = status;
            File.WriteAllText(configPath, JsonConvert.SerializeObject(eligibleDevice));
        }

        /// <summary>
        /// Persists the auto-check flag that AutoCheckUpdate reads.
        /// </summary>
        public static void SetAutoChecking(bool status)
        {
            var eligibleDevice = GetEligibleDeviceUCO.ReadConfig();
            var configPath = Path.GetFullPath(Path.Combine(Setting.BaseDirectoryPath, "ThingsProProxy.json"));

            eligibleDevice.data.autoCheckSetting = status;
            File.WriteAllText(configPath, JsonConvert.SerializeObject(eligibleDevice));
        }

        /// <summary>
        /// Does nothing while auto-check is off. An empty check time triggers a query at once.
        /// Otherwise it queries only when more than seven whole days have passed, and then clears
        /// the close flag.
        /// </summary>
        public static void AutoCheckUpdate()
        {
            var eligibleDevice = GetEligibleDeviceUCO.ReadConfig();
            if (eligibleDevice.data.autoCheckSetting)
            {
                if (eligibleDevice.data.lastCheckedTime == string.Empty)
                {
                    GetNewVersionInfo();
                }
                else
                {
                    var nowDate = DateTime.Now;
                    var checkedDate = Convert.ToDateTime(eligibleDevice.data.lastCheckedTime, new System.Globalization.CultureInfo("en-us"));
                    TimeSpan timeSpan = nowDate - checkedDate;
                    // Truncates to whole days: 7.9 days gives 7 and skips the check, while 8.0
                    // gives 8 and runs it.
                    int intDate = (int)timeSpan.TotalDays;
                    if (intDate > 7)
                    {
                        GetNewVersionInfo();
                        SetCloseStatus(false);
                    }
                }
            }
        }

        /// <summary>
        /// Looks for the updater's uninstall entry in the registry, which happens only on Windows.
        /// Elsewhere the value stays null and the method just logs that no updater exists.
        /// </summary>
        public static void RemoveUpdater()
        {
            object temp = null;
            if (Setting.isWindows)
                temp = RegistryHelpers.GetRegistryValue("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\{C46F4B8F-1DB3-4A61-9379-DE67B5254BE1}", "DisplayName");
            if (temp != null)
            {
                string unInstallFile = @"C:\Program Files\Selmeria\Auto Updater\Uninstall.lnk";
                Setting.logger.LogEvent("unInstallFile: " + unInstallFile);
                Process process = new Process();
                process.StartInfo = new ProcessStartInfo(unInstallFile);
                // Runs the uninstall shortcut through the shell with /q and does not wait for it
                // to finish.
                process.StartInfo.Arguments = "/q";
                process.StartInfo.UseShellExecute = true;
                process.Start();
                Setting.logger.LogEvent("Updater Removed");
                // The auto-update folder is deleted recursively right after the uninstaller
                // starts, not after it ends.
                Directory.Delete(Setting.autoUpdateFolderPath, true);
                Setting.logger.LogEvent("AutoUpgradeFolder Removed");
            }
            else
            {
                Setting.logger.LogEvent("Updater doesn't exist");
            }
        }
    }

}
