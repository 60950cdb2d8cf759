/*
 * Holds process-wide static state: working paths, the shared logger, default scanning and login
 * parameters, device and plan collections, and status flags. The path fields are first computed
 * from the application base directory. SetBasePath then rebases them on the install location, read
 * from the registry on Windows or fixed otherwise, and makes sure the working directories and
 * files exist. Any code that copies a path or the logger before SetBasePath runs keeps the earlier
 * values.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.AspNetCore.Http;

namespace DeviceProvisionToolLibrary
{
public class Setting
{
	#region 設定工作目錄
	/// <summary>
	/// Every path field below is derived from this value when the type initializes. SetBasePath
	/// reassigns it and recomputes each derived path, so a newly added path must be added in both
	/// places.
	/// </summary>
	public static string BaseDirectoryPath = AppDomain.CurrentDomain.BaseDirectory;
    public static string savePath = Path.GetFullPath(Path.Combine(BaseDirectoryPath, "PlanFolder"));
    public static string loadPlanPath = Path.GetFullPath(Path.Combine(BaseDirectoryPath, "LoadPlanFolder"));
    public static string autoUpdateFolderPath = Path.GetFullPath(Path.Combine(BaseDirectoryPath, "AutoUpdateFolder"));
    public static string debPoolPath = Path.GetFullPath(Path.Combine(BaseDirectoryPath, "DebPool"));
    public static string DebCalculationFilePath = Path.GetFullPath(Path.Combine(BaseDirectoryPath, "DebPool", "DebCalculation.ini"));
    public static string LoadPlanListFilePath = Path.GetFullPath(Path.Combine(BaseDirectoryPath, "loadPlanList.json"));
    /// <summary>
    /// Uses a fixed file path, so entries go to Log/Log.txt under the base directory rather than to
    /// the per-day files Logger uses when no path is set.
    /// </summary>
    public static Logger logger = new Logger(Path.GetFullPath(Path.Combine(BaseDirectoryPath, "Log", "Log.txt")));
	#endregion

	/// <summary>
	/// Starts as null, unlike defaultScanning, which is initialized here.
	/// </summary>
	public static ParameterForDeviceScanning parameterForDeviceScanning;

    public static Login deviceLogin;

    public static ParameterForDeviceScanning defaultScanning = new ParameterForDeviceScanning()
    {
        userName = "admin",
        password = "admin@123",
        timeout = 10
    };

    /// <summary>
    /// Created as a DeviceLogin but held through the Login field type.
    /// </summary>
    public static Login defaultLogin = new DeviceLogin()
    {
        name = "admin",
        password = "admin@123",
        acceptEULA = true
    };

    public static List<DeviceInfo> deviceList = new List<DeviceInfo>();
    public static JobStatus jobStatus = new JobStatus();
    public static CreatePlanStatus createPlanStatus = new CreatePlanStatus();
    public static string planId;
    public static PlanUCO PlanUCO = new PlanUCO();
    public static PlatformAccount platformAccount;
    public static PlanContent PlanContent = new PlanContent();
    public static List<SoftwareUpgradeByUrl> SoftwareUpgradeByUrlList = new List<SoftwareUpgradeByUrl>();

    public static ExportCSV exportCSV;
    /// <summary>
    /// Built together with its nested Error, so callers such as FileController.DownloadFile can
    /// assign the error fields directly.
    /// </summary>
    public static ErrorData errorData = new ErrorData(){error = new Error()};
    public static List<PlatformDevicesItem> platformDeviceList = new List<PlatformDevicesItem>();
	public static List<string> supportedModelsList = new List<string>();
    public static List<SoftwareUpgradeByUrl> _debDownloadList = new List<SoftwareUpgradeByUrl>();
    /// <summary>
    /// Assumed true until SetBasePath checks the actual OS.
    /// </summary>
    public static bool isWindows = true;
    public static bool planScanStop = false;
    public static bool scaning = false;
    public static int allStepCount = 0;

    public static bool scanTPEdevice = false;
    public static string TPEEULApath = Path.GetFullPath(Path.Combine(BaseDirectoryPath, "Final_SELMERIA_TPE_EULA.txt"));
    public static string TPPEULApath = Path.GetFullPath(Path.Combine(BaseDirectoryPath, "Final_SELMERIA_TPP_EULA.txt"));
    public static string updaterInstall = Path.GetFullPath(Path.Combine(BaseDirectoryPath, "AutoUpdateWebSetup.msi"));

    public static EligibleDeviceRoot GeneralEligibleDeviceList = new EligibleDeviceRoot();

    /// <summary>
    /// Unlike the other paths, this one is fixed rather than derived from BaseDirectoryPath, and
    /// SetBasePath leaves it unchanged.
    /// </summary>
    public static string updaterExe = "C:\\Program Files\\Selmeria\\Auto Updater\\AutoUpdateExe.exe";
    public static StateData stateData = new StateData()
    {
        action = "normal",
        state = ""
    };

    public static StateItem stateItem = new StateItem()
    {
        data = stateData
    };

    public static string SpecifiedDebFile = string.Empty;

    /// <summary>
    /// Has to run before the path fields are relied on. When no install location is found, the
    /// initial base-directory paths stay in effect, but the folders and files are still created.
    /// </summary>
    public static void SetBasePath(){
        object value = null;
            
        isWindows = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
        Console.WriteLine("isWindows = " + isWindows.ToString());
        if (isWindows)
        {
            // Reads InstallLocation from an uninstall registry entry. GetRegistryValue yields null
            // when the key or value is missing, which keeps the default paths.
            value = RegistryHelpers.GetRegistryValue(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{B39DDFEB-204E-4285-9B45-9250DC4B4497}_is1", "InstallLocation");
        }
        else
        {
            Console.WriteLine("BaseDirectoryPath= " + BaseDirectoryPath);
            // On non-Windows systems the value is never null, so the rebase below always runs
            // there.
            value = "/usr/local/share/ThingsProProxy/publish";
        }
        
        if (value != null)
        {
            BaseDirectoryPath = value.ToString();
            savePath = Path.GetFullPath(Path.Combine(BaseDirectoryPath, "PlanFolder"));
            loadPlanPath = Path.GetFullPath(Path.Combine(BaseDirectoryPath, "LoadPlanFolder"));
            autoUpdateFolderPath = Path.GetFullPath(Path.Combine(BaseDirectoryPath, "AutoUpdateFolder"));
            debPoolPath = Path.GetFullPath(Path.Combine(BaseDirectoryPath, "DebPool"));
            DebCalculationFilePath = Path.GetFullPath(Path.Combine(BaseDirectoryPath, @"DebPool", "DebCalculation.ini"));
            // A new Logger replaces the old one; any reference obtained earlier still writes to
            // the previous path.
            logger = new Logger(Path.GetFullPath(Path.Combine(BaseDirectoryPath, @"Log", "Log.txt")));

            TPEEULApath = Path.GetFullPath(Path.Combine(BaseDirectoryPath, "Final_SELMERIA_TPE_EULA.txt"));
            TPPEULApath = Path.GetFullPath(Path.Combine(BaseDirectoryPath, "Final_SELMERIA_TPP_EULA.txt"));
            updaterInstall = Path.GetFullPath(Path.Combine(BaseDirectoryPath, "AutoUpdateWebSetup.msi"));

            LoadPlanListFilePath = Path.GetFullPath(Path.Combine(BaseDirectoryPath, "loadPlanList.json"));

        }
        // debPoolPath is created before DebCalculationFilePath because that file lives inside it.
        FileController.CreateDirectory(debPoolPath);
        FileController.CreateDirectory(loadPlanPath);
        FileController.CreateDirectory(savePath);
        // CreateFile leaves existing files untouched, so repeated startups keep saved content.
        FileController.CreateFile(DebCalculationFilePath);
        FileController.CreateFile(LoadPlanListFilePath);
    }
}
}
