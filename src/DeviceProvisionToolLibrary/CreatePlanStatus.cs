namespace DeviceProvisionToolLibrary
{
    /// <summary>
    /// One device's state in a job; each step status is "none", "pending", "running", "succeed",
    /// "failed" or "skipped".
    /// </summary>
    public abstract class AbstractDeviceOperationStatus
    {
        public string modelName { get; set; }
        public string serialNumber { get; set; }
        public string softwareVersion { get; set; }
        public string ipAddress { get; set; }
        public string macAddress { get; set; }
        public string tpeInstallationStatus { get; set; }
        public string softwareUpgradeStatus { get; set; }
        public string configurationStatus { get; set; }
        public string registrationStatus { get; set; }
        public string linuxCommandStatus { get; set; }
        public string securityStatus { get; set; }
        public string overallStatus { get; set; }
        public int completedStep { get; set; }
        public Message message { get; set; } = new Message();
        public string latestUpdatedTime { get; set; }
    }

    public class DeviceOperationStatusList : AbstractDeviceOperationStatus
    {
    }

    public class DeviceOperationStatus : AbstractDeviceOperationStatus
    {
        /// <summary>
        /// Keeps an explicit public parameterless constructor.
        /// </summary>
        public DeviceOperationStatus()
        {

        }
    }

    /// <summary>
    /// The job status sits under a data property, the same wrapper shape as CreatePlanId and
    /// CreatePlanStatusData.
    /// </summary>
    public class JobStatusData
    {
        public JobStatus data {get; set;}
    }
    public class JobStatus
    {
        public string planId {get; set;}
        public string planName {get;set;}
        public string provisioningMode {get;set;}
        public bool isScanning {get;set;}
        /// <summary>
        /// A list with one entry per device, unlike CreatePlanStatus, which holds a single
        /// DeviceOperationStatus under the same name.
        /// </summary>
        public System.Collections.Generic.IList<DeviceOperationStatusList> deviceOperationStatusList {get;set;}
        /// <summary>
        /// Held as text rather than bool, so callers must compare the string value, for example
        /// against "true", instead of testing it directly.
        /// </summary>
        public string allJobsCompleted {get;set;}
    }
    public class CreatePlanId
    {
        public CreatePlanIdData data {get;set;}
    }
    public class CreatePlanIdData
    {
        public string  planId {get;set;}
    }

    /// <summary>
    /// Data wrapper for responses from /status CreatePlanStatus calls
    /// </summary>
    public class CreatePlanStatusData
    {
       // The enclosed data returned from the server call
        public CreatePlanStatus data {get; set;} 
    }

    /// <summary>
    /// The CreatePlanStatus data
    /// </summary>
    public class CreatePlanStatus
    {
        // The plan id passed to /status 
        public string planId {get; set;}
        // The name of the plan passed to /status 
        public string planName {get; set;}   

        // The status of each device being provisioned, encapsulating progress or completion information
        public DeviceOperationStatus deviceOperationStatusList {get; set;}
        // string indicating whether all jobs have completed, with a value of 'true' or 'false'.
        public string allJobsCompleted  {get;set;}    
    }

    /// <summary>
    /// Pairs a job's CSV file location with the plan it belongs to.
    /// </summary>
    public class JobCsvData
    {
        public string filePath {get; set;}
        public string planId {get; set;}     
    }
}
