/*
 * Endpoints under api/v1/utility/job for plan files and job control. Get either sends the plan's
 * CSV file from Setting.loadPlanPath as a download or returns the status that JobUCO.GetJobStatus
 * reports. Before any file is read, IsUnderDirectory checks that the resolved path stays inside
 * the plan folder. Patch only sets shared flags in Setting, which running job code is expected to
 * read. Any exception, including a failed path check, is returned as 400 with the shared
 * errorData.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System;
using System.IO;
using System.Threading;
using DeviceProvisionToolLibrary;

namespace BackendService_DotNetCore.Controllers
{
    /// <summary>
    /// autdeployment plan related restful api
    /// </summary>
    [ApiController]
    [Route("api/v1/utility/job")]
    public class JobController : ControllerBase
    {
        /// <summary>
        /// get plan content from this plan id
        /// </summary>
        /// <param name="planId"></param>
        /// <returns></returns>
        [HttpGet()]
        [Route("{planId?}")]
        public IActionResult Get(string planId,bool download)
        {
            try
            {

                if (download)
                {
                    // GetFullPath resolves ".." segments before the check. For example,
                    // loadPlanPath "/data/plans/" with planId "../x" resolves to "/data/x.csv",
                    // which fails the check and throws.
                    string fullPath = Path.GetFullPath(Path.Combine(Setting.loadPlanPath, planId + ".csv"));
                    if (!IsUnderDirectory(Setting.loadPlanPath, fullPath))
                    {
                        throw new UnauthorizedAccessException("Access to the path is denied.");
                    }
                    Thread.Sleep(1000);
                    string[] temp;
                    // Splits on the platform's separator and keeps the last segment as the
                    // download name, so "/data/plans/abc.csv" gives "abc.csv".
                    if (Setting.isWindows) temp = fullPath.Split("\\");
                    else temp = fullPath.Split("/");
                    string fileName = temp[temp.Length - 1];
                    // Reads the whole file into memory. A missing file throws and ends in the 400
                    // branch.
                    var result = new FileContentResult(System.IO.File.ReadAllBytes(fullPath), "application/csv") { FileDownloadName = fileName };
                    Response.Headers["Content-Disposition"] = "attachment; filename=" + fileName;
                    Response.Headers["Content-Type"] = "application/csv";

                    return result;
                }
                else
                {
                    int returnCode = 0;
                    JobStatusData returnValue = new JobStatusData();
                    // When download is false, planId is passed straight to the status lookup and
                    // its result is wrapped in JobStatusData.
                    var data = JobUCO.GetJobStatus(planId);
                    returnValue.data = data;
                    returnCode = 200;
                    return StatusCode(returnCode, returnValue);
                }
                
            }
            catch (Exception ex)
            {
                Setting.logger.LogEvent("Get Job Status: Unknown Error : {0}", ex);
                Setting.errorData.error.key = "STOP_AUTODEPLOYMENT_UNKNOWN_ERROR";
                Setting.errorData.error.message = "Stop AutoDeployment: Unknown Error";
                Setting.errorData.error.exception = ex.ToString();
                return StatusCode(400, Setting.errorData);
            }
        }

        /// <summary>
        /// stop autodeployment
        /// </summary>
        /// <param name="planId"></param>
        /// <returns></returns>
        [HttpPatch("{planId}")]
        [ProducesResponseType(typeof(string), 200)]
        public ObjectResult Patch(string planId)
        {
            try
            {
                
                Setting.logger.LogEvent("Stop AutoDeployment");
                // The planId route value is never read. These flags are global, so they stop any
                // running autodeployment.
                Setting.jobStatus.allJobsCompleted = "canceling";
                Setting.jobStatus.isScanning = false;
                Setting.planScanStop = true;
                return StatusCode(200, "{}");
            }
            catch (Exception ex)
            {
                Setting.logger.LogEvent("Stop AutoDeployment: Unknown Error : {0}", ex);
                Setting.errorData.error.key = "STOP_AUTODEPLOYMENT_UNKNOWN_ERROR";
                Setting.errorData.error.message = "Stop AutoDeployment: Unknown Error";
                Setting.errorData.error.exception = ex.ToString();
                return StatusCode(400, Setting.errorData);
            }
        }

        /// <summary>
        /// Builds the full base path with exactly one trailing separator, so base "/data/plans"
        /// accepts "/data/plans/a.csv" but rejects "/data/plans2/a.csv". An empty base means the
        /// current directory. The comparison ignores case only on Windows.
        /// </summary>
        private static bool IsUnderDirectory(string basePath, string fullPath)
        {
            string baseFull = Path.GetFullPath(string.IsNullOrEmpty(basePath) ? "." : basePath);
            baseFull = Path.TrimEndingDirectorySeparator(baseFull) + Path.DirectorySeparatorChar;
            var comparison = Setting.isWindows ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            return fullPath.StartsWith(baseFull, comparison);
        }
    }
}
