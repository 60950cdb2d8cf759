using System;
using System.Threading.Tasks;

namespace DeviceProvisionToolLibrary
{
    public class JobUCO
    {
        public static Task SetJob(AbstractJobs abstractJobs, string planId)
        {
            throw new NotImplementedException("Jobs");
        }

        public static JobStatus GetJobStatus(string planId)
        {
            throw new NotImplementedException("Jobs");
        }

        public static bool GetStatus(string status)
        {
            throw new NotImplementedException("Jobs");
        }

        public static void SetJobsSkipped(ref DeviceOperationStatusList deviceOperationStatus)
        {
            throw new NotImplementedException("Jobs");
        }

        public static void CheckStatusSetLed(ref DeviceOperationStatusList deviceOperationStatus, Login deviceLogin)
        {
            throw new NotImplementedException("Jobs");
        }
    }
}
