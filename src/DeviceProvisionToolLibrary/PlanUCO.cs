/*
 * Builds, unpacks and applies provisioning plans. CreatePlan turns the sent sections into a
 * SmartPlan and saves it, with the sent files, as one password-protected zip under
 * Setting.savePath. VerifyPlanFile opens an uploaded or already stored package with its password,
 * unpacks it into a plan folder and moves it to the front of the loaded-plan list file. LoadPlan
 * then reads the plan that VerifyPlanFile stored in Setting.PlanContent, so a plan has to be
 * verified before it can be applied. State is shared through Setting: createPlanStatus for the
 * latest creation, PlanContent and planId for the loaded plan, and allStepCount for step messages.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Ionic.Zip;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;

namespace DeviceProvisionToolLibrary
{
    /// <summary>
    /// Plan section for TPE installation; LoadPlan builds the step only when the section is present
    /// and enable is true.
    /// </summary>
    public class TPEInstallation
    {
        public bool enable { get; set; }

        public string installationVersion { get; set; }

        public string tpeLocalFileName { get; set; }
    }

    public class SoftwareUpgrade
    {
        public bool enable { get; set; }

        public bool auto { get; set; }
        public bool isLocal { get; set; }
        public string url { get; set; }

        public string softwareUpgradeFileName { get; set; }
    }

    /// <summary>
    /// LoadPlan serializes this whole section into ConfigurationOfJobs.configuration and turns
    /// configurationFileName into an empty FormFile for ConfigurationUCO.
    /// </summary>
    public class Configuration
    {
        public bool enable { get; set; }

        public string password { get; set; }
        public string configurationFileName { get; set; }
    }

    public class CloudService
    {
        public bool enable { get; set; }
        public string serviceType { get; set; }
        /// <summary>
        /// Typed as object so any JSON shape is kept: Newtonsoft in CreatePlan leaves it a JToken,
        /// and System.Text.Json in VerifyPlanFile leaves it a JsonElement.
        /// </summary>
        public object post { get; set; }

        public List<CloudServiceListItem> cloudServiceList { get; set; }
    }

    public class CloudServiceListItem
    {
        public string serviceType { get; set; }

        public object post { get; set; }
    }

    /// <summary>
    /// The Linux script step of a plan. timeout is in seconds and serves as both the polling limit
    /// and the SSH command timeout.
    /// </summary>
    public class LinuxCommand
    {
        /// <summary>
        /// LinuxCommandUCO looks these three property names up by string in the serialized section,
        /// so renaming one makes that lookup throw KeyNotFoundException.
        /// </summary>
        public bool enable { get; set; }

        public int timeout { get; set; }

        /// <summary>
        /// LinuxCommandUCO joins this name to the plan folder; if no unpacked file has it, every
        /// device of the step fails with LINUX_COMMAND_FILE_NOT_FOUND.
        /// </summary>
        public string linuxCommandFileName { get; set; }
    }

    public class Security
    {
        public bool disableProvisionService { get; set; }

        public string newPassword { get; set; }
    }
    /// <summary>
    /// Parsed in CreatePlan: planName becomes the package's file name and password the zip
    /// password.
    /// </summary>
    public class PlanProtection
    {
        public string planName { get; set; }
        public string password { get; set; }

    }
    public class SupportModel
    {
        /// <summary>
        /// LoadPlan copies supportMode into jobStatus.provisioningMode, and a missing supportModel
        /// gives null there.
        /// </summary>
        public string supportMode { get; set; }
        public string model { get; set; }
    }
    /// <summary>
    /// A full provisioning plan; each step section carries its own enable flag.
    /// </summary>
    public class SmartPlan
    {
        public SupportModel supportModel { get; set; }

        public TPEInstallation tpeInstallation { get; set; }

        public SoftwareUpgrade softwareUpgrade { get; set; }

        public Configuration configuration { get; set; }

        public CloudService cloudService { get; set; }

        public LinuxCommand linuxCommand { get; set; }

        public Security security { get; set; }

        /// <summary>
        /// Set by CreatePlan from the PlanUCO's Guid; VerifyPlanFile and LoadPlan both name the
        /// unpacked folder "plan_" plus this id.
        /// </summary>
        public string planId { get; set; }
        public string planName { get; set; }
    }

    public class PlanContent
    {
        public SmartPlan data { get; set; }
    }

    /// <summary>
    /// count is stored separately and is not derived from data here.
    /// </summary>
    public class PlanList
    {
        public int count { get; set; }

        public List<string> data { get; set; }

    }

    /// <summary>
    /// Persisted at Setting.LoadPlanListFilePath, newest entry first; SaveLoadPlanList resets count
    /// from data before each write.
    /// </summary>
    public class LoadPlanList
    {
        public int count { get; set; }
        public List<loadPlanFileData> data { get; set; }
    }
    public class loadPlanFileData
    {
        public string planFileName { get; set; }
        /// <summary>
        /// UTC time in round-trip "o" format, set whenever VerifyPlanFile opens the package.
        /// </summary>
        public string latestUsedTime { get; set; }
    }

    /// <summary>
    /// The PlanUCO constructor reads only planFileName, cut to its bare file name, and password.
    /// </summary>
    public class SelectLoadPlan
    {
        public string planFileName { get; set; }
        public string password { get; set; } 
        public string planId { get; set; }
        public string planName { get; set; }
    }

    public class LoadPlanInfo
    {
        public string planFileName { get; set; }
    }

    public class PlanUCO
    {
        // The sections of the plan inside its package, beside the plan's files.
        private const string PlanJsonName = "smartPlan.json";

        /// <summary>
        /// Each constructor fills a different subset: smartPlanReceived only for CreatePlan,
        /// verifyPlan only for an upload. For a selected stored plan verifyPlan stays null, so
        /// VerifyPlanFile neither downloads nor deletes the package.
        /// </summary>
        private SmartPlanReceived smartPlanReceived;
        private VerifyPlan verifyPlan;
        private string planFileName;
        private string password;

        public string planId { get; set; }

        public PlanUCO()
        {
        }

        public PlanUCO(SmartPlanReceived smartPlanReceived)
        {
            this.smartPlanReceived = smartPlanReceived;
            // A new Guid per instance gives every created plan its own folder under
            // Setting.savePath.
            planId = Guid.NewGuid().ToString();
        }

        public PlanUCO(VerifyPlan verifyPlan)
        {
            this.verifyPlan = verifyPlan;
            // Path.GetFileName drops any directory part of the client's name, so the package path
            // is a file directly inside loadPlanPath.
            planFileName = Path.GetFileName(verifyPlan.file.FileName);
            password = verifyPlan.password;
        }

        public PlanUCO(SelectLoadPlan selectLoadPlan)
        {
            planFileName = Path.GetFileName(selectLoadPlan.planFileName);
            password = selectLoadPlan.password;
        }

        /// <summary>
        /// Packs the sections (as a SmartPlan) and the sent files into one zip protected by the
        /// planProtection password: Setting.savePath/planId/planName, without extension.
        /// </summary>
        public async Task<int> CreatePlan()
        {
            int statusCode = 200;
            // status is shared by reference with Setting.createPlanStatus, so the later changes to
            // it show through GetCreatePlanStatus while the save runs. A new call replaces the
            // tracked status, so an earlier planId then gets 404.
            DeviceOperationStatus status = new DeviceOperationStatus { overallStatus = "running", latestUpdatedTime = DateTime.UtcNow.ToString("o") };
            Setting.createPlanStatus = new CreatePlanStatus { planId = planId, deviceOperationStatusList = status, allJobsCompleted = "false" };
            try
            {
                // A null or malformed section throws here and lands in the catch, giving "failed"
                // and 400.
                PlanProtection planProtection = JsonConvert.DeserializeObject<PlanProtection>(smartPlanReceived.planProtection);
                SmartPlan smartPlan = new SmartPlan
                {
                    planId = planId,
                    planName = planProtection.planName,
                    supportModel = JsonConvert.DeserializeObject<SupportModel>(smartPlanReceived.supportModel),
                    tpeInstallation = JsonConvert.DeserializeObject<TPEInstallation>(smartPlanReceived.tpeInstallation),
                    softwareUpgrade = JsonConvert.DeserializeObject<SoftwareUpgrade>(smartPlanReceived.softwareUpgrade),
                    configuration = JsonConvert.DeserializeObject<Configuration>(smartPlanReceived.configuration),
                    cloudService = JsonConvert.DeserializeObject<CloudService>(smartPlanReceived.cloudService),
                    linuxCommand = JsonConvert.DeserializeObject<LinuxCommand>(smartPlanReceived.linuxCommand),
                    security = JsonConvert.DeserializeObject<Security>(smartPlanReceived.security)
                };
                Setting.createPlanStatus.planName = smartPlan.planName;
                string folder = Path.GetFullPath(Path.Combine(Setting.savePath, planId));
                FileController.CreateDirectory(folder);
                using (ZipFile zip = new ZipFile())
                {
                    // DotNetZip applies Password and Encryption to entries added after they are
                    // set, so both must come before the AddEntry calls below.
                    zip.Password = planProtection.password;
                    zip.Encryption = EncryptionAlgorithm.WinZipAes256;
                    zip.AddEntry(PlanJsonName, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(smartPlan)));
                    // Files that were not sent are skipped. Entries use bare file names, which is
                    // how the steps find them in the unpacked folder later.
                    foreach (IFormFile file in new IFormFile[] { smartPlanReceived.tpeLocalFile, smartPlanReceived.softwareUpgradeFile, smartPlanReceived.configurationFile,
                        smartPlanReceived.linuxCommandFile, smartPlanReceived.cloudCaCertFile, smartPlanReceived.cloudCaPkFile, smartPlanReceived.cloudrootCaCertFile })
                    {
                        if (file != null)
                        {
                            // The stream is read only when zip.Save runs, which is inside this
                            // using block.
                            zip.AddEntry(Path.GetFileName(file.FileName), file.OpenReadStream());
                        }
                    }
                    // Saving does the encryption and stream reads; Task.Run keeps that synchronous
                    // work off the caller's thread. For planName "lineA" the package is
                    // savePath/planId/lineA with no extension.
                    await Task.Run(() => zip.Save(Path.Combine(folder, Path.GetFileName(smartPlan.planName))));
                }
                // Reached only once the save has returned without throwing.
                status.overallStatus = "succeed";
            }
            catch (Exception e)
            {
                Setting.logger.LogEvent("Create plan {0} failed : {1}", planId, e);
                status.overallStatus = "failed";
                statusCode = 400;
            }
            status.latestUpdatedTime = DateTime.UtcNow.ToString("o");
            // Set on both paths, so a caller must read overallStatus to tell success from failure.
            Setting.createPlanStatus.allJobsCompleted = "true";
            return statusCode;
        }

        /// <summary>
        /// Opens the package with the password, unpacks its files into the plan's job folder and
        /// records the package in the loaded list; null with Setting.errorData on a wrong password.
        /// </summary>
        public async Task<PlanContent> VerifyPlanFile()
        {
            // The package's place in loadPlanPath; an upload is downloaded there first, and a
            // selected plan is read from there as it is.
            string path = Path.GetFullPath(Path.Combine(Setting.loadPlanPath, planFileName));
            if (verifyPlan != null)
            {
                await FileController.DownloadFile(verifyPlan.file, Setting.loadPlanPath);
            }
            SmartPlan smartPlan = null;
            // ZipFile.Read sits outside the try, so a missing or unreadable package throws to the
            // caller.
            using (ZipFile zip = ZipFile.Read(path))
            {
                MemoryStream planJson = new MemoryStream();
                try
                {
                    // Only BadPasswordException is caught below; any other failure while reading
                    // the plan propagates.
                    zip[PlanJsonName].ExtractWithPassword(planJson, password);
                    // Read with the serializer the replies are written with, so that each cloud
                    // service's "post" is a JsonElement it writes back as it is.
                    smartPlan = System.Text.Json.JsonSerializer.Deserialize<SmartPlan>(planJson.ToArray());
                    // Setting Password on the zip makes ExtractAll decrypt every entry with the
                    // same password that opened smartPlan.json.
                    zip.Password = password;
                    // Plain concatenation, matched exactly in LoadPlan's folderName, so both
                    // places must build the folder name the same way.
                    zip.ExtractAll(Setting.loadPlanPath + "plan_" + smartPlan.planId, ExtractExistingFileAction.OverwriteSilently);
                }
                catch (BadPasswordException)
                {
                    Setting.logger.LogEvent("Verify plan {0}: wrong password", planFileName);
                    Setting.errorData.error.key = "VERIFY_PLAN_PASSWORD_ERROR";
                    Setting.errorData.error.message = "Verify Plan: wrong password";
                }
            }
            // smartPlan stays null only after a wrong password; an uploaded package is then
            // deleted, a selected one is kept.
            if (smartPlan == null)
            {
                if (verifyPlan != null)
                {
                    FileController.DeleteFile(path);
                }
                return null;
            }
            planId = smartPlan.planId;
            // Global state: loading another plan replaces what LoadPlan will apply.
            Setting.planId = planId;
            Setting.PlanContent = new PlanContent { data = smartPlan };

            LoadPlanList loadPlanList = GetLoadPlanList();
            // Moves the package to the front: with list [a, b, c], verifying b gives [b, a, c] and
            // a new time for b.
            loadPlanList.data.RemoveAll(item => item.planFileName.Equals(planFileName));
            loadPlanList.data.Insert(0, new loadPlanFileData { planFileName = planFileName, latestUsedTime = DateTime.UtcNow.ToString("o") });
            SaveLoadPlanList(loadPlanList);
            return Setting.PlanContent;
        }

        /// <summary>
        /// Applies the loaded plan to the devices: the job status of the devices (as a job route
        /// makes it) with each enabled section's step "pending", the CSV report, then in the
        /// background each device's time and the steps in the CSV's order, each step waiting for
        /// the earlier ones. A section that is not enabled leaves its step "none". Returns 200
        /// once started.
        /// </summary>
        public int LoadPlan(List<string> provisioningDevices)
        {
            // Throws NullReferenceException if no plan has been verified yet.
            SmartPlan smartPlan = Setting.PlanContent.data;
            string folderName = Setting.loadPlanPath + "plan_" + smartPlan.planId;
            JobStatus jobStatus = JobUCO.CreateJobStatus(provisioningDevices, smartPlan.planId);
            jobStatus.provisioningMode = smartPlan.supportModel?.supportMode;

            bool tpeInstallation = smartPlan.tpeInstallation != null && smartPlan.tpeInstallation.enable;
            bool softwareUpgrade = smartPlan.softwareUpgrade != null && smartPlan.softwareUpgrade.enable;
            bool configuration = smartPlan.configuration != null && smartPlan.configuration.enable;
            bool cloudService = smartPlan.cloudService != null && smartPlan.cloudService.enable;
            bool linuxCommand = smartPlan.linuxCommand != null && smartPlan.linuxCommand.enable;
            // The security section has no enable flag: it is enabled when it asks for something.
            bool security = smartPlan.security != null && (smartPlan.security.disableProvisionService || !string.IsNullOrEmpty(smartPlan.security.newPassword));
            // Counts enabled steps; with TPE, configuration and Linux script enabled this is 3,
            // giving messages such as "Step 2 of 3".
            Setting.allStepCount = new[] { tpeInstallation, softwareUpgrade, configuration, cloudService, linuxCommand, security }.Count(enabled => enabled);

            // Every step marks its devices "pending" before any starts, so each waits for the
            // earlier ones.
            TpeInstallUCO tpeInstallUCO = tpeInstallation ? new TpeInstallUCO(jobStatus, provisioningDevices, smartPlan.tpeInstallation) : null;
            SoftwareUpgradeUCO softwareUpgradeUCO = softwareUpgrade ? new SoftwareUpgradeUCO(jobStatus, provisioningDevices, smartPlan.softwareUpgrade) : null;
            ConfigurationUCO configurationUCO = null;
            if (configuration)
            {
                // ConfigurationUCO reads the file name only; the file is already in the folder.
                ConfigurationOfJobs configurationOfJobs = new ConfigurationOfJobs
                {
                    deviceIpList = provisioningDevices,
                    configuration = JsonConvert.SerializeObject(smartPlan.configuration),
                    configurationFile = new FormFile(Stream.Null, 0, 0, "configurationFile", smartPlan.configuration.configurationFileName)
                };
                configurationUCO = new ConfigurationUCO(jobStatus, configurationOfJobs);
            }
            DeviceRegistrationUCO deviceRegistrationUCO = cloudService ? new DeviceRegistrationUCO(jobStatus, provisioningDevices, smartPlan.cloudService) : null;
            LinuxCommandUCO linuxCommandUCO = null;
            if (linuxCommand)
            {
                // The serialized section starts with "{", so LinuxCommandUCO parses it as it is,
                // without wrapping.
                LinuxCommandOfJobs linuxCommandOfJobs = new LinuxCommandOfJobs
                {
                    deviceIpList = provisioningDevices,
                    linuxCommand = JsonConvert.SerializeObject(smartPlan.linuxCommand),
                    linuxCommandFile = new FormFile(Stream.Null, 0, 0, "linuxCommandFile", smartPlan.linuxCommand.linuxCommandFileName)
                };
                // The constructor also creates the linuxCommand_ folder for this plan id, where
                // per-device script output is written.
                linuxCommandUCO = new LinuxCommandUCO(jobStatus, linuxCommandOfJobs);
            }
            DeviceSecurityUCO deviceSecurityUCO = security ? new DeviceSecurityUCO(jobStatus, provisioningDevices, smartPlan.security) : null;

            BackgroundWorker backgroundWorker = new BackgroundWorker();
            // The outer worker lets LoadPlan return 200 at once; the time sync below runs device
            // by device before any step is started.
            backgroundWorker.DoWork += (sender, e) =>
            {
                foreach (DeviceOperationStatusList deviceOperationStatus in jobStatus.deviceOperationStatusList)
                {
                    int statusCode = 0;
                    string responseString = string.Empty;
                    // statusCode is reset per device and only logged, so a failed sync does not
                    // hold back or fail any step.
                    DeviceGeneralApiUCO.SyncTime(deviceOperationStatus.ipAddress, ref statusCode, ref responseString, Setting.deviceLogin);
                    Setting.logger.LogEvent("[Info]:Sync time of " + deviceOperationStatus.ipAddress + " statusCode = " + statusCode);
                }
                // The steps start back to back on their own workers; the code order here sets no
                // sequence. Each lambda captures the object built above, and a null one means that
                // step is absent.
                if (tpeInstallUCO != null) StartStep((s, a) => tpeInstallUCO.InstallTpe(folderName));
                if (softwareUpgradeUCO != null) StartStep((s, a) => softwareUpgradeUCO.UpgradeSoftware(folderName));
                if (configurationUCO != null) StartStep((s, a) => configurationUCO.ImportConfiguration(folderName));
                if (deviceRegistrationUCO != null) StartStep((s, a) => deviceRegistrationUCO.RegisterDevices(folderName));
                if (linuxCommandUCO != null) StartStep((s, a) => linuxCommandUCO.ImportCommand(folderName));
                if (deviceSecurityUCO != null) StartStep((s, a) => deviceSecurityUCO.SetSecurity());
            };
            backgroundWorker.RunWorkerAsync();
            // Logged when the outer worker is started, before any step has finished.
            Setting.logger.LogEvent("[Info]:Plan " + smartPlan.planId + " applied to " + jobStatus.deviceOperationStatusList.Count + " device(s), " + Setting.allStepCount + " step(s)");
            return 200;
        }

        /// <summary>
        /// A step's waiting loop on its own background worker.
        /// </summary>
        private static void StartStep(DoWorkEventHandler step)
        {
            // No RunWorkerCompleted handler is attached and the worker is not kept, so nothing
            // here observes when or how a step ends.
            BackgroundWorker backgroundWorker = new BackgroundWorker();
            backgroundWorker.DoWork += step;
            backgroundWorker.RunWorkerAsync();
        }

        /// <summary>
        /// The package of a created plan, or "" for an unknown plan id.
        /// </summary>
        public static string DownloadPlanFile(string planId)
        {
            // Finds the folder named exactly planId and takes its first file, the one package
            // CreatePlan saves there.
            string folder = Directory.GetDirectories(Setting.savePath).FirstOrDefault(directory => Path.GetFileName(directory).Equals(planId));
            return folder == null ? string.Empty : Directory.GetFiles(folder).FirstOrDefault() ?? string.Empty;
        }

        public static CreatePlanStatusData GetCreatePlanStatus(string planId, out int statusCode)
        {
            // Only the most recent creation is tracked; a null or older id gives 404 and null
            // data.
            statusCode = planId != null && planId.Equals(Setting.createPlanStatus.planId) ? 200 : 404;
            return statusCode == 200 ? new CreatePlanStatusData { data = Setting.createPlanStatus } : null;
        }

        public static PlanList GetPlanList()
        {
            // Flattens every file in every plan folder to its bare name; count is taken from the
            // same list.
            List<string> names = FileController.GetDirectories(Setting.savePath).Cast<string>().SelectMany(Directory.GetFiles).Select(Path.GetFileName).ToList();
            return new PlanList { count = names.Count, data = names };
        }

        public static LoadPlanList GetLoadPlanList()
        {
            // An empty list file deserializes to null and yields a fresh empty list.
            LoadPlanList loadPlanList = JsonConvert.DeserializeObject<LoadPlanList>(FileController.ReadFile(Setting.LoadPlanListFilePath));
            return loadPlanList ?? new LoadPlanList { count = 0, data = new List<loadPlanFileData>() };
        }

        public static int DeletePlan(List<string> planFileNameList)
        {
            LoadPlanList loadPlanList = GetLoadPlanList();
            // Each name is deleted from loadPlanPath and removed from the list; a name not in the
            // list leaves it unchanged, and the method returns 200 in every case.
            foreach (string planFileName in planFileNameList)
            {
                FileController.DeleteFile(Path.GetFullPath(Path.Combine(Setting.loadPlanPath, Path.GetFileName(planFileName))));
                loadPlanList.data.RemoveAll(item => item.planFileName.Equals(planFileName));
            }
            SaveLoadPlanList(loadPlanList);
            return 200;
        }

        private static void SaveLoadPlanList(LoadPlanList loadPlanList)
        {
            // count is recomputed here, so callers only edit data.
            loadPlanList.count = loadPlanList.data.Count;
            // The whole file is rewritten with the current list.
            File.WriteAllText(Setting.LoadPlanListFilePath, JsonConvert.SerializeObject(loadPlanList));
        }
    }
}
