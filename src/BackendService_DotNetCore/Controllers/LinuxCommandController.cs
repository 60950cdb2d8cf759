/*
 * Endpoints under api/v1/utility/linux-command. Post creates a plan that runs Linux commands on
 * devices, and Get returns a per-device result file. Post makes a new GUID plan id, writes the
 * device IP list back after DeviceApi.ResetDeviceIpList, creates a plan folder and saves the
 * uploaded command file in it. It then stores the parsed command as the shared Setting.PlanContent
 * and awaits JobUCO.SetJob before returning the id. Get checks that the resolved result-file path
 * stays inside the plan folder before reading it.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System;
using System.IO;
using System.Threading.Tasks;
using DeviceProvisionToolLibrary;
using Newtonsoft.Json;

namespace BackendService_DotNetCore.Controllers
{
    /// <summary>
    /// linux command related restful api
    /// </summary>
    [Route("api/v1/utility/linux-command")]
    [ApiController]
    public class LinuxCommandController : ControllerBase
    {
        /// <summary>
        /// generate plan and linux command task
        /// </summary>
        /// <param name="linuxCommandOfJobs"></param>
        /// <returns></returns>
        [HttpPost]
        [Consumes("multipart/form-data")]
        [DisableRequestSizeLimit]
        [RequestFormLimits(MultipartBodyLengthLimit = 268435456)]
        [ProducesResponseType(typeof(string), 200)]
        public async Task<ObjectResult> Post([FromForm] LinuxCommandOfJobs linuxCommandOfJobs)
        {
            // A fresh GUID string is the plan id. It names the plan folder and is returned as
            // data.planId on success.
            var planId = Guid.NewGuid().ToString();
            var createPlanId = new CreatePlanId();
            var createPlanIdData = new CreatePlanIdData();
            createPlanIdData.planId = planId;
            createPlanId.data = createPlanIdData;
            try
            {
                var deviceListTemp = linuxCommandOfJobs.deviceIpList;
                // The list goes through DeviceApi.ResetDeviceIpList and is then assigned back to
                // the request object, from which the job is built.
                DeviceApi.ResetDeviceIpList(deviceListTemp);
                linuxCommandOfJobs.deviceIpList = deviceListTemp;
                AbstractJobs parametersOfJobs = linuxCommandOfJobs;
                // The parts are joined with no separator, so loadPlanPath must end with one. For
                // example, "/data/plans/" gives "/data/plans/plan_<id>".
                var folderName = Setting.loadPlanPath + "plan_" + planId;
                Directory.CreateDirectory(folderName);
                await FileController.DownloadFile(linuxCommandOfJobs.linuxCommandFile, folderName);
                var planContent = new PlanContent();
                // The linuxCommand form field is JSON text parsed with Newtonsoft. Malformed JSON
                // throws and returns 400, but only after the folder and uploaded file have already
                // been written.
                planContent.data = new SmartPlan() { planId = planId, linuxCommand = JsonConvert.DeserializeObject<LinuxCommand>(linuxCommandOfJobs.linuxCommand) };
                // Overwrites the single shared PlanContent slot before the job is set.
                Setting.PlanContent = planContent;
                await JobUCO.SetJob(parametersOfJobs, planId);
                return StatusCode(200, createPlanId);
            }
            catch (Exception ex)
            {
                Setting.errorData.error.key = "LINUX_COMMAND_EXCEPTION";
                Setting.errorData.error.message = "Linux Command Exception";
                Setting.errorData.error.exception = ex.ToString();
                Setting.logger.LogEvent("Linux Command Exception");
                return StatusCode(400, Setting.errorData);
            }
        }

        /// <summary>
        /// export txt file about device result
        /// </summary>
        /// <param name="planId"></param>
        /// <param name="serialNumber"></param>
        /// <returns></returns>
        [HttpGet("{planId?}")]
        public IActionResult Get(string planId,string serialNumber)
        {
            try
            {
                // Resolves to loadPlanPath/linuxCommand_<planId>/<planId>_<serialNumber>.txt, with
                // ".." segments resolved. A serialNumber such as "../../x" therefore leaves the
                // base folder and fails the check.
                string fullPath = Path.GetFullPath(Path.Combine(Setting.loadPlanPath, "linuxCommand_" + planId, planId + "_" + serialNumber + ".txt"));
                if (!IsUnderDirectory(Setting.loadPlanPath, fullPath))
                {
                    throw new UnauthorizedAccessException("Access to the path is denied.");
                }
                string[] temp;
                if (Setting.isWindows) temp = fullPath.Split("\\");
                else temp = fullPath.Split("/");
                // The last path segment becomes the download file name.
                string fileName = temp[temp.Length - 1];
                var result = new FileContentResult(System.IO.File.ReadAllBytes(fullPath), "application/txt") { FileDownloadName = fileName };
                Response.Headers["Content-Disposition"] = "attachment; filename=" + fileName;
                Response.Headers["Content-Type"] = "application/csv";
                return result;
            }
            catch (Exception ex)
            {
                Setting.errorData.error.key = "EXPORT_LINUX_COMMAND_TXT_ERROR";
                Setting.errorData.error.message = "Export linux command device: Unknown Error";
                Setting.errorData.error.exception = ex.ToString();
                Setting.logger.LogEvent("Export linux command device: Unknown Error");
                return StatusCode(400, Setting.errorData);
            }
        }

        /// <summary>
        /// Appends exactly one trailing separator so a sibling folder that shares the base name's
        /// prefix cannot pass. The comparison ignores case only on Windows.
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
