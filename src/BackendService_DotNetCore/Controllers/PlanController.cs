/*
 * Serves the plan endpoints under api/v1/utility/plan. These create a plan from an uploaded form,
 * verify an uploaded plan file or select an already loaded one, apply or review the verified plan,
 * download plan archives, and report creation status, overview, lists and capability, and they
 * delete plans. PlanUCO, PlatformUCO and GeneralUCO do the real work, and the controller turns
 * their results into HTTP responses. State is shared through static members of Setting: errorData
 * is the payload returned on every failure path, PlanUCO and PlanContent hold the current plan,
 * and jobStatus, planScanStop and scaning coordinate with scanning. A plan must be verified or
 * selected first, because the planId PUT acts on the stored Setting.PlanUCO.
 */
using DeviceProvisionToolLibrary;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace BackendService_DotNetCore.Controllers
{
    [ApiController]
    [Route("api/v1/utility/plan")]

    public class PlanController : ControllerBase
    {
        #region HttpPost

        /// <summary>
        /// Creates a plan from a multipart form of up to 468435456 bytes. The plan id is copied
        /// from the new PlanUCO into the response before CreatePlan runs, so the caller gets the id
        /// that the status route expects. Only a 200 from CreatePlan returns that id; any other
        /// code becomes a 400 with CREATE_PLAN_UNKNOWN_ERROR.
        /// </summary>
        [HttpPost]
        [Consumes("multipart/form-data")]
        [DisableRequestSizeLimit]
        [RequestFormLimits(MultipartBodyLengthLimit = 468435456)]
        [ProducesResponseType(typeof(CreatePlanId), 200)]
        public async Task<ObjectResult> Post([FromForm] SmartPlanReceived smartPlanReceived)
        {
            FileController.CreateDirectory(Setting.savePath);
            // A new error payload is created so that a key, message or exception set by an earlier
            // request does not appear in this response.
            Setting.errorData = new ErrorData { error = new Error() };
            // Sets the shared job status to "canceling" before the new plan work starts.
            Setting.jobStatus.allJobsCompleted = "canceling";
            PlanUCO planUCO = new PlanUCO(smartPlanReceived);
            CreatePlanId createPlanId = new CreatePlanId();
            CreatePlanIdData createPlanIdData = new CreatePlanIdData();
            createPlanIdData.planId = planUCO.planId;

            createPlanId.data = createPlanIdData;
            int statusCode = await planUCO.CreatePlan();
            
            
            if (statusCode == 200)
            {
                return StatusCode(200, createPlanId);
            }
            else
            {
                Setting.logger.LogEvent("Create plan Exception");
                Setting.errorData.error.key = "CREATE_PLAN_UNKNOWN_ERROR";
                Setting.errorData.error.message = "Create plan Exception";
                return StatusCode(400, Setting.errorData);
            }
        }

        #endregion HttpPost

        #region HttpPut

        /// <summary>
        /// Verifies an uploaded plan file and, on success, makes it the current plan that the
        /// planId PUT will act on.
        /// </summary>
        [HttpPut]
        [Consumes("multipart/form-data")]
        [DisableRequestSizeLimit]
        [RequestFormLimits(MultipartBodyLengthLimit = 468435456)]
        [ProducesResponseType(typeof(PlanContent), 200)]
        public async Task<ObjectResult> Put([FromForm] VerifyPlan verifyPlan)
        {
            FileController.CreateDirectory(Setting.loadPlanPath);
            FileController.CreateDirectory(Setting.savePath);
            Setting.errorData = new ErrorData { error = new Error() };
            int statusCode = 0;
            PlanContent planContent = new PlanContent();
            try
            {
                // Signals scanning to stop, then checks Setting.scaning every 5 seconds, blocking
                // this request thread, and waits as long as the flag stays set. Verification
                // starts only after scanning has ended.
                Setting.jobStatus.allJobsCompleted = "canceling";
                Setting.jobStatus.isScanning = false;
                Setting.planScanStop = true;
                while (Setting.scaning)
                {
                    System.Threading.Thread.Sleep(5000);
                }

                
                // Replaces the stored content with an empty PlanContent and drops the stored
                // PlanUCO. If verification fails or throws, no previously verified plan remains
                // for the apply or review route.
                Setting.PlanContent = planContent;
                Setting.PlanUCO = null;
                PlanUCO planUCO = new PlanUCO(verifyPlan);

                planContent = await planUCO.VerifyPlanFile();
                
                // A null from VerifyPlanFile means the file did not verify; only a non-null result
                // is stored as Setting.PlanUCO.
                if (planContent != null)
                {
                    Setting.PlanUCO = planUCO;
                    statusCode = 200;
                }
                else
                {
                    statusCode = 400;
                }
                verifyPlan = null;
            }
            catch (Exception e)
            {
                Setting.logger.LogEvent("Verify Plan Exception ");
                Setting.errorData.error.key = "VERIFY_PLAN_UNKNOWN_ERROR";
                Setting.errorData.error.message = "Verify Plan Exception";
                Setting.errorData.error.exception = e.ToString();
                statusCode = 400;
            }
            // The body is either PlanContent or ErrorData, so a dynamic variable lets one
            // StatusCode call return either.
            dynamic payload;
            if (statusCode == 200)
                payload = planContent;
            else
                payload = Setting.errorData;
            return StatusCode(statusCode, payload);
        }

        #endregion HttpPut

        #region HttpGet

        /// <summary>
        /// With apply true, it fills Setting with credentials, platform account and a new running
        /// JobStatus, then loads the stored plan. The code from LoadPlan is used as both the HTTP
        /// status and the body, and the planId given is not compared in this branch. With apply
        /// false, it returns a firmware review of the listed devices, but only when planId matches
        /// the id in Setting.PlanContent.
        /// </summary>
        [HttpPut]
        [Route("{planId?}")]
        [ProducesResponseType(typeof(string), 200)]
        public ObjectResult Put(string planId, ApplyPlanData applyPlanData, bool apply)
        {
            int statusCode = 0;
            if (Setting.PlanUCO != null)
            {
                PlanUCO planUCO = Setting.PlanUCO;
                if (apply)
                {
                    // Empties the list of URL-based upgrades so entries from an earlier run are
                    // not carried into this load.
                    Setting.SoftwareUpgradeByUrlList.Clear();
                    Setting.parameterForDeviceScanning = applyPlanData.tpeDeviceAccount;
                    // The device login reuses the same tpeDeviceAccount credentials that were just
                    // stored for device scanning, with the EULA always accepted.
                    Setting.deviceLogin = new DeviceLogin { name = applyPlanData.tpeDeviceAccount.userName, password = applyPlanData.tpeDeviceAccount.password, acceptEULA = true };
                    Setting.platformAccount = applyPlanData.platformAccount;
                    // A new JobStatus replaces the one marked "canceling" by verification, and is
                    // set to "running" before LoadPlan starts.
                    Setting.jobStatus = new JobStatus();
                    Setting.jobStatus.allJobsCompleted = "running";
                    statusCode = planUCO.LoadPlan(applyPlanData.provisioningDevices);
                    return StatusCode(statusCode, statusCode);
                }
                else
                {
                    // Review is refused unless planId equals the id of the stored plan content, so
                    // a client cannot review devices against a plan other than the one verified.
                    if (Setting.PlanContent.data.planId.Equals(planId))
                    {
                        ReviewDeviceData reviewDeviceData = PlatformUCO.CheckDeviceFirmware(planId, applyPlanData.provisioningDevices, Setting.deviceList);
                        return StatusCode(200, reviewDeviceData);
                    }
                    else
                    {
                        // A mismatched planId is reported with the same key as the case where no
                        // plan is stored at all.
                        Setting.errorData.error.key = "VERIFY_PLAN_FILE_IS_NULL";
                        Setting.errorData.error.message = "Verify Plan file is null";
                        return StatusCode(400, Setting.errorData);
                    }
                }
            }
            else
            {
                Setting.errorData.error.key = "VERIFY_PLAN_FILE_IS_NULL";
                Setting.errorData.error.message = "Verify Plan file is null";
                return StatusCode(400, Setting.errorData);
            }
        }

        /// <summary>
        /// Returns the plan archive for planId when download is true. DownloadPlanFile yields a
        /// path, or an empty string when the id is unknown, which gives a 404.
        /// </summary>
        [HttpGet]
        [Route("{planId?}")]
        public IActionResult DownloadPlanGet(string planId, bool download)
        {
            if (download)
            {
                string filePath = PlanUCO.DownloadPlanFile(planId);
                if (!filePath.Equals(string.Empty))
                {
                    string[] fileNames;
                    // The path is split on the separator for the platform, and the last segment
                    // becomes the name. For example, "/data/plans/abc" on Linux splits into "",
                    // "data", "plans", "abc", so the download is named "abc.zip".
                    if (Setting.isWindows)
                    {
                        fileNames = filePath.Split(@"\", StringSplitOptions.None);
                    }
                    else
                    {
                        fileNames = filePath.Split(@"/", StringSplitOptions.None);
                    }
                    
                    string fileName = fileNames[fileNames.Length - 1];
                    Response.Headers["Content-Disposition"] = "attachment; filename=" + fileName + ".zip";
                    Response.Headers["Content-Type"] = "application/zip";
                    // The whole file is read into memory as bytes, and the download name is also
                    // set on the result, matching the Content-Disposition header written above.
                    var result = new FileContentResult(System.IO.File.ReadAllBytes(filePath), "application/zip") {
                        FileDownloadName = fileName + ".zip"
                    };
                    return result;
                }
                else
                {
                    Setting.errorData.error.key = "DOWNLOAD_PLAN_PLAN_ID_NOT_FOUND";
                    Setting.errorData.error.message = "Download Plan: Plan ID not found";
                    return StatusCode(404, Setting.errorData);
                }
            }
            else
            {
                // A request without download=true is answered with 404 rather than a plan
                // description.
                Setting.errorData.error.key = "DOWNLOAD_PLAN_FALSE";
                Setting.errorData.error.message = "Download Plan: get false";
                return StatusCode(404, Setting.errorData);
            }
        }


        /// <summary>
        /// The initial 400 is overwritten by GetCreatePlanStatus through its out parameter. A 200
        /// returns the status object, and any other code is reported as 404.
        /// </summary>
        [HttpGet]
        [Route("{planId?}/status")]
        [ProducesResponseType(typeof(CreatePlanStatusData), 200)]
        public IActionResult Get(string planId)
        {
            int statusCode = 400;
            dynamic planStatus = PlanUCO.GetCreatePlanStatus(planId, out statusCode);
            if (statusCode == 200)
            {
                return StatusCode(statusCode, planStatus);
            }
            else
            {
                Setting.errorData.error.key = "GET_PLAN_CREATION_STATUS_FAIL";
                Setting.errorData.error.message = "Get Plan Creation Status fail";
                return StatusCode(404, Setting.errorData);
            }
        }

        /// <summary>
        /// Returns Setting.PlanContent exactly as it was last assigned. Right after a verify or
        /// select that failed, this is the empty PlanContent those methods stored. The planId in
        /// the route is not used.
        /// </summary>
        [HttpGet]
        [Route("{planId?}/overview")]
        [ProducesResponseType(typeof(PlanContent), 200)]
        public IActionResult OverviewGet(string planId)
        {
            Setting.errorData = new ErrorData { error = new Error() };
            PlanContent overview;
            try
            {
                overview = Setting.PlanContent;
                return StatusCode(200, overview);
            }
            catch (Exception e)
            {
                Setting.errorData.error.key = "PLAN_OVERVIEW_UNKNOWN_ERROR";
                Setting.errorData.error.message = "Plan Overview: Unknown Error";
                Setting.errorData.error.exception = e.ToString();
                Setting.logger.LogEvent("Plan Overview: Unknown Error");
                return StatusCode(400, Setting.errorData);
            }
        }

        /// <summary>
        /// Lists the plans from PlanUCO.GetPlanList. If it throws, the response is a 400 carrying
        /// the exception text.
        /// </summary>
        [HttpGet]
        [ProducesResponseType(typeof(PlanList), 200)]
        public ObjectResult Get()
        {
            Setting.errorData = new ErrorData { error = new Error() };
            try
            {
                PlanList planList = PlanUCO.GetPlanList();
                return StatusCode(200, planList);
            }
            catch(Exception e)
            {
                Setting.logger.LogEvent("GetPlanList Exception ");
                Setting.errorData.error.key = "EXECUTE_PLAN_DEVICE_NOT FOUND";
                Setting.errorData.error.message = "Execute Plan: Device [list, list, list] not found";
                Setting.errorData.error.exception = e.ToString();
                return StatusCode(400, Setting.errorData);
            }
        }

        /// <summary>
        /// Reports the supported models from GeneralUCO. This method does not reset errorData, so
        /// on failure it writes into whatever ErrorData instance is current.
        /// </summary>
        [HttpGet]
        [Route("capability")]
        [ProducesResponseType(typeof(SupportModelData), 200)]
        public ObjectResult GetSupportMode()
        {
            try
            {
                SupportModelData supportMode = GeneralUCO.GetSupportMode();
                return StatusCode(200, supportMode);
            }
            catch (Exception e)
            {
                Setting.logger.LogEvent("Get Support Mode: Unknown Error : {0}", e);
                Setting.errorData.error.key = "GET_SUPPORT_MODE_UNKNOWN_ERROR";
                Setting.errorData.error.message = "Get Support Mode: Unknown Error";
                Setting.errorData.error.exception = e.ToString();
                return StatusCode(400, Setting.errorData);
            }
        }

        /// <summary>
        /// Returns the list of loaded plans. As with the capability route, a failure writes into
        /// the current Setting.errorData without replacing it first.
        /// </summary>
        [HttpGet]
        [Route("loadedPlanList")]
        [ProducesResponseType(typeof(LoadPlanList), 200)]
        public ObjectResult GetLoadPlanCount()
        {
            try
            {
                LoadPlanList loadPlanList = PlanUCO.GetLoadPlanList();
                return StatusCode(200, loadPlanList);
            }
            catch (Exception e)
            {
                Setting.logger.LogEvent("GetLoadPlanList Exception ");
                Setting.errorData.error.key = "GET_PLAN_LIST_ERROR";
                Setting.errorData.error.message = "Get Load Plan List: Unknown Error";
                Setting.errorData.error.exception = e.ToString();
                return StatusCode(400, Setting.errorData);
            }
        }

        #endregion HttpGet

        #region HttpSet

        /// <summary>
        /// Follows the same stop-scanning, clear, verify and store sequence as the multipart PUT,
        /// but builds the PlanUCO from a SelectLoadPlan that picks an already loaded plan instead
        /// of an upload.
        /// </summary>
        [HttpPost]
        [Route("selectLoadedPlan")]
        [ProducesResponseType(typeof(PlanContent), 200)]
        public async Task<ObjectResult> SetLoadPlanID(SelectLoadPlan selectLoadPlan)
        {
            PlanContent planContent = new PlanContent();
            Setting.errorData = new ErrorData { error = new Error() };
            int statusCode = 0;
            try
            {
                Setting.jobStatus.allJobsCompleted = "canceling";
                Setting.jobStatus.isScanning = false;
                Setting.planScanStop = true;
                // Blocks in 5-second sleeps until scanning reports it has stopped, so verification
                // never overlaps a scan.
                while (Setting.scaning)
                {
                    System.Threading.Thread.Sleep(5000);
                }


                Setting.PlanContent = planContent;
                Setting.PlanUCO = null;
                PlanUCO planUCO = new PlanUCO(selectLoadPlan);

                planContent = await planUCO.VerifyPlanFile();

                if (planContent != null)
                {
                    Setting.PlanUCO = planUCO;
                    statusCode = 200;
                }
                else
                {
                    statusCode = 400;
                }
                selectLoadPlan = null;
            }
            catch (Exception e)
            {
                Setting.logger.LogEvent("Verify Plan Exception ");
                Setting.errorData.error.key = "VERIFY_PLAN_UNKNOWN_ERROR";
                Setting.errorData.error.message = "Verify Plan Exception";
                Setting.errorData.error.exception = e.ToString();
                statusCode = 400;
            }
            dynamic payload;
            if (statusCode == 200)
                payload = planContent;
            else
                payload = Setting.errorData;
            return StatusCode(statusCode, payload);
        }

        #endregion HttpSet

        #region HttpDelete

        /// <summary>
        /// Deletes the named plan files. The response is always HTTP 200 with the integer from
        /// PlanUCO.DeletePlan as the body, whatever that value is; only an exception produces a
        /// 400.
        /// </summary>
        [HttpDelete]
        [ProducesResponseType(typeof(string), 200)]
        public ObjectResult DeletePlan(List<string> planFileNameList)
        {
            try
            {
                int statusCode = PlanUCO.DeletePlan(planFileNameList);
                return StatusCode(200, statusCode);
            }
            catch(Exception e)
            {
                Setting.logger.LogEvent("Delete Loaded Plan Exception ");
                Setting.errorData.error.key = "DELETE_LOADED_PLAN_UNKNOWN_ERROR";
                Setting.errorData.error.message = "Delete Loaded Plan: Unknown Error";
                Setting.errorData.error.exception = e.ToString();
                return StatusCode(400, Setting.errorData);
            }
        }

        #endregion HttpDelete
    }
}
