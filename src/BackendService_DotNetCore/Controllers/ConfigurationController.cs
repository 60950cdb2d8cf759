/*
 * Serves two configuration endpoints. The first exports one device's configuration into a .tar.gz
 * under the web root and answers with a URL for that file. The second takes a multipart upload,
 * saves the file into a new plan folder, and stores the parsed configuration as the current plan
 * in Setting. It then starts a job under a freshly generated plan id and returns that id. Device
 * data, login and paths come from Setting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using DeviceProvisionToolLibrary;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using static DeviceProvisionToolLibrary.Setting;

namespace BackendService_DotNetCore.Controllers
{
    [Route("api/v1/utility/configuration")]
    [ApiController]
    public class ConfigurationController : ControllerBase
    {
        [HttpPost("{serialNumber}")]
        public ObjectResult ExportConfigPostAsync(string serialNumber, ExportConfigData ExportConfigData, [FromServices] IWebHostEnvironment environment)
        {
            try
            {
                // The device of that serial number from the last scan; an unknown one throws here
                // and answers the error below. Its file goes under the web root, which the program
                // serves.
                DeviceInfo deviceInfo = Setting.deviceList.Find(device => device.serialNumber == serialNumber);
                string fileName = deviceInfo.serialNumber + ".tar.gz";
                string filePath = Path.Combine(environment.WebRootPath, fileName);
                // Any earlier export for this device is deleted first, so an export that fails
                // cannot leave an old archive behind to be downloaded.
                FileController.DeleteFile(filePath);
                if (ConfigurationUCO.ExportConfiguration(Setting.deviceLogin, deviceInfo.ipv6Address, filePath) != StatusCodes.Status200OK)
                    throw new Exception("Export configuration of " + serialNumber + " failed");
                string url = Request.Scheme + "://" + Request.Host + "/" + fileName;
                ExportConfigUrlRoot exportConfigUrlRoot = new ExportConfigUrlRoot();
                exportConfigUrlRoot.data = new ExportConfigUrlData();
                exportConfigUrlRoot.data.url = url;
                return StatusCode(StatusCodes.Status200OK, exportConfigUrlRoot);
            }
            catch (Exception)
            {
                // A new ErrorData is built here without exception text, unlike Post below, which
                // writes into the shared Setting.errorData.
                ErrorData errorData = new ErrorData();
                errorData.error = new Error();
                errorData.error.key = "EXPORT_CONFIGURATION_EXCEPTION";
                errorData.error.message = "Export Configuration Exception";
                return StatusCode(StatusCodes.Status400BadRequest, errorData);
            }
        }

        [HttpPost]
        [Consumes("multipart/form-data")]
        [RequestFormLimits(MultipartBodyLengthLimit = 468435456)]
        [DisableRequestSizeLimit]
        public async Task<ObjectResult> Post([FromForm] ConfigurationOfJobs configurationOfJobs)
        {
            // The plan id is made before the try block and is the id returned on success, so the
            // caller can track the job it started.
            string planId = Guid.NewGuid().ToString();
            CreatePlanId createPlanId = new CreatePlanId();
            CreatePlanIdData createPlanIdData = new CreatePlanIdData();
            createPlanIdData.planId = planId;
            createPlanId.data = createPlanIdData;
            try
            {
                List<string> deviceListTemp = configurationOfJobs.deviceIpList;
                DeviceApi.ResetDeviceIpList(deviceListTemp);
                configurationOfJobs.deviceIpList = deviceListTemp;
                // The upload model is passed to the job as its AbstractJobs base type.
                AbstractJobs parametersOfJobs = configurationOfJobs;

                // The path is joined by plain concatenation, so loadPlanPath must end with a
                // separator; a value of C:\plans\ gives C:\plans\plan_<guid>.
                string folderName = Setting.loadPlanPath + "plan_" + planId;
                System.IO.Directory.CreateDirectory(folderName);
                await FileController.DownloadFile(configurationOfJobs.configurationFile, folderName);
                PlanContent planContent = new PlanContent();
                planContent.data = new SmartPlan();
                planContent.data.planId = planId;
                // The configuration form field is JSON text; malformed JSON throws and is answered
                // with the 400 below.
                planContent.data.configuration = JsonConvert.DeserializeObject<Configuration>(configurationOfJobs.configuration);
                // This replaces whatever plan Setting held before, and it happens before the job
                // starts, so the job sees the new plan.
                Setting.PlanContent = planContent;
                await JobUCO.SetJob(parametersOfJobs, planId);
                return StatusCode(StatusCodes.Status200OK, createPlanId);
            }
            catch (Exception exception)
            {
                Setting.errorData.error.key = "UPDATE_DEVICE_CONFIGURATION_EXCEPTION";
                Setting.errorData.error.message = "Update Device Configuration Exception";
                Setting.errorData.error.exception = exception.ToString();

                Setting.logger.LogEvent("Update Device Configuration Exception");
                // Through the static import, errorData is the same Setting.errorData object filled
                // in just above.
                return StatusCode(StatusCodes.Status400BadRequest, errorData);
            }
        }
    }
}
