/*
 * Endpoints under api/v1/utility/general that hand work to GeneralUCO and GetEligibleDeviceUCO and
 * wrap the results in HTTP responses. Results come back as 200. Failures fill the shared
 * Setting.errorData and return 400. UpdateModelList returns no data and only refreshes
 * Setting.GeneralEligibleDeviceList for later use. GetModelTPESupportVersion also treats a non-200
 * code reported by the library call as a failure.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using DeviceProvisionToolLibrary;
namespace BackendService_DotNetCore.Controllers
{
    [Route("api/v1/utility/general")]
    [ApiController]
    public class GeneralController : ControllerBase
    {

        /// <summary>
        /// scan all interface
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        [ProducesResponseType(typeof(GeneralData), 200)]
        public ObjectResult Get()
        {
            try
            {
                // The library result is returned unchanged as the 200 body.
                var returnValue = GeneralUCO.GetGeneral();
                return StatusCode(200, returnValue);
            }
            catch (Exception ex)
            {
                Setting.logger.LogEvent("General: Unknown Error : {0}", ex);
                Setting.errorData.error.key = "GENERAL_UNKNOWN_ERROR";
                Setting.errorData.error.message = "General: Unknown Error";
                Setting.errorData.error.exception = ex.ToString();
                return StatusCode(400, Setting.errorData);
            }
        }

        

        /// <summary>
        /// get warranty and privacy content
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        [HttpGet]
        [Route("eula/{type?}")]
        [ProducesResponseType(typeof(EULAData), 200)]
        public ObjectResult GetEULA(string type)
        {
            try
            {
                // The route segment is optional, so type may be null when it is left out. It is
                // passed unchanged to GeneralUCO.GetEULA.
                var returnValue = GeneralUCO.GetEULA(type);
                return StatusCode(200, returnValue);
            }
            catch (Exception ex)
            {
                Setting.logger.LogEvent("Get EULA: Unknown Error : {0}", ex);
                Setting.errorData.error.key = "GET_EULA_UNKNOWN_ERROR";
                Setting.errorData.error.message = "Get EULA: Unknown Error";
                Setting.errorData.error.exception = ex.ToString();
                return StatusCode(400, Setting.errorData);
            }
        }

        

        /// <summary>
        /// download elibigibledevicelist
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        [Route("updateModelList")]
        [ProducesResponseType(typeof(string), 200)]
        public ObjectResult UpdateModelList()
        {
            try
            {
                // Replaces the cached eligible-device list with a freshly fetched one. The body
                // "{}" is a literal JSON string, not data.
                Setting.GeneralEligibleDeviceList = GetEligibleDeviceUCO.GetEligibleDevice();
                return StatusCode(200, "{}");
            }
            catch (Exception ex)
            {
                Setting.logger.LogEvent("Update Model List: Unknown Error : {0}", ex);
                Setting.errorData.error.key = "UPDATE_MODEL_LIST_UNKNOWN_ERROR";
                Setting.errorData.error.message = "Update Model List: Unknown Error";
                Setting.errorData.error.exception = ex.ToString();
                return StatusCode(400, Setting.errorData);
            }
        }

        /// <summary>
        /// get tpe version for this model name
        /// </summary>
        /// <param name="modelName"></param>
        /// <returns></returns>
        [HttpGet]
        [Route("tpeSupport/{modelName?}")]
        [ProducesResponseType(typeof(TPESupportVersion), 200)]
        public ObjectResult GetModelTPESupportVersion(string modelName)
        {
            // Filled by the library call through ref. Only the value 200 counts as success, so a
            // value of 0 that the call never changed leads to the 400 branch.
            int returnCode = 0;
            try
            {
                // modelName comes from an optional route segment and may be null when it is
                // omitted.
                var returnValue = GeneralUCO.GetModelTPESupportVersion(modelName, ref returnCode);
                if (returnCode == 200)
                {
                    return StatusCode(200, returnValue);
                }
                else
                {
                    Setting.logger.LogEvent("Get Model TPE Support Version: Unknown Error");
                    Setting.errorData.error.key = "GET_MODEL_TPE_SUPPORT_VERSION_UNKNOWN_ERROR";
                    Setting.errorData.error.message = "Get Model TPE Support Version: Unknown Error";
                    // Set to null so the shared errorData does not carry exception text from an
                    // earlier failure.
                    Setting.errorData.error.exception = null;
                    return StatusCode(400, Setting.errorData);
                }
            }
            catch (Exception ex)
            {
                Setting.logger.LogEvent("Get Model TPE Support Version: Unknown Error : {0}", ex);
                Setting.errorData.error.key = "GET_MODEL_TPE_SUPPORT_VERSION_UNKNOWN_ERROR";
                Setting.errorData.error.message = "Get Model TPE Support Version: Unknown Error";
                Setting.errorData.error.exception = ex.ToString();  
                return StatusCode(400, Setting.errorData);
            }
        }
    }
}
