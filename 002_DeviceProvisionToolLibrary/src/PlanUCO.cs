using System.Collections.Generic;

namespace DeviceProvisionToolLibrary
{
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
        public bool enable { get; set; }

        public int timeout { get; set; }

        public string linuxCommandFileName { get; set; }
    }

    public class Security
    {
        public bool disableProvisionService { get; set; }

        public string newPassword { get; set; }
    }
    public class PlanProtection
    {
        public string planName { get; set; }
        public string password { get; set; }

    }
    public class SupportModel
    {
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

    public class LoadPlanList
    {
        public int count { get; set; }
        public List<loadPlanFileData> data { get; set; }
    }
    public class loadPlanFileData
    {
        public string planFileName { get; set; }
        public string latestUsedTime { get; set; }
    }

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
        public string planId { get; set; }

        public PlanUCO()
        {
        }

        public PlanUCO(SmartPlanReceived smartPlanReceived)
        {
            throw new System.NotImplementedException("Plan packages");
        }

        public PlanUCO(VerifyPlan verifyPlan)
        {
            throw new System.NotImplementedException("Plan packages");
        }

        public PlanUCO(SelectLoadPlan selectLoadPlan)
        {
            throw new System.NotImplementedException("Plan packages");
        }

        public System.Threading.Tasks.Task<int> CreatePlan()
        {
            throw new System.NotImplementedException("Plan packages");
        }

        public System.Threading.Tasks.Task<PlanContent> VerifyPlanFile()
        {
            throw new System.NotImplementedException("Plan packages");
        }

        public int LoadPlan(List<string> provisioningDevices)
        {
            throw new System.NotImplementedException("Plan apply");
        }

        public static string DownloadPlanFile(string planId)
        {
            throw new System.NotImplementedException("Plan packages");
        }

        public static CreatePlanStatusData GetCreatePlanStatus(string planId, out int statusCode)
        {
            throw new System.NotImplementedException("Plan packages");
        }

        public static PlanList GetPlanList()
        {
            throw new System.NotImplementedException("Plan packages");
        }

        public static LoadPlanList GetLoadPlanList()
        {
            throw new System.NotImplementedException("Plan packages");
        }

        public static int DeletePlan(List<string> planFileNameList)
        {
            throw new System.NotImplementedException("Plan packages");
        }
    }
}
