using System.Collections.Generic;

namespace DeviceProvisionToolLibrary
{ 
    public class SingleTaskStatus
    {
        public string macAddress { get; set; }

        public string registrationStatus { get; set; }

        public string softwareUpgradeStatus { get; set; }

        public string configurationStatus { get; set; }
        
    }

    /// <summary>
    /// A single REST call to a device: the HTTP method and API path, plus the payload body.
    /// </summary>
    public class DeviceTask
    {
        /* Devices may refer to the same source file to create multiple, different tasks */
        /* task file must have method, path */
        
        public string target { get; set; } // for fist page, show the difference

        public string description { get; set; } // for fist page, show the difference

        public string path { get; set; }

        public string method { get; set; }

       
        public object payload { get; set; } // for second page, show how to execute

        public string folderpath { get; set; } // more formal

    }

    /// <summary>
    /// One plan step; operationType selects the step and payload holds its raw settings.
    /// </summary>
    public class Job
    {
        public string operationType { get; set; }

        public object payload { get; set; }

    }

    public class PlanJson
    {
        public IList<Job> jobList { get; set; }
    }

    /// <summary>
    /// Upload request carrying a plan file and the password that protects it.
    /// </summary>
    public class VerifyPlan
    {
        public string password { get; set; }
        public Microsoft.AspNetCore.Http.IFormFile file { get; set; }
    }

    public class LoadPlan
    {
        public List<string> deviceIpList { get; set; }
    }

    /// <summary>
    /// The devices of a job; LoadPlan holds exactly that.
    /// </summary>
    public abstract class AbstractJobs : LoadPlan
    {
    }

    public class ConfigurationOfJobs : AbstractJobs
    {
        public string configuration { get; set; }
        public Microsoft.AspNetCore.Http.IFormFile configurationFile { get; set; }
    }

    public class LinuxCommandOfJobs : AbstractJobs
    {
        public string linuxCommand { get; set; }
        public Microsoft.AspNetCore.Http.IFormFile linuxCommandFile { get; set; }
    }
}
