/*
 * Exposes the update endpoints under api/v1/utility/tpp-upgrade, each passing straight through to
 * a static AutoUpdateUCO call. The logger, errorData and stateItem used here come from Setting
 * through the static import, so they are objects shared by every request. Each handler follows one
 * shape: call the library, answer 200 with a small value, or on any exception log a fixed message,
 * overwrite the key, message and exception text on the shared errorData, and answer 400 with it.
 * LastCheck also clears the shared state that GetState reports.
 */
using System;
using System.Threading.Tasks;
using DeviceProvisionToolLibrary;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using static DeviceProvisionToolLibrary.Setting;

namespace BackendService_DotNetCore.Controllers
{
    [Route("api/v1/utility/tpp-upgrade")]
    [ApiController]
    public class AutoUpdateController : ControllerBase
    {
        [HttpPost]
        [Route("autoCheckSetting")]
        [ProducesResponseType(typeof(bool), StatusCodes.Status200OK)]
        public async Task<ObjectResult> SetAutoCheckSetting([FromBody] autoCheckSetting autoCheckSetting)
        {
            try
            {
                AutoUpdateUCO.SetAutoChecking(autoCheckSetting.enable);
                // On success the requested flag is echoed back as the response body.
                return StatusCode(StatusCodes.Status200OK, autoCheckSetting.enable);
            }
            catch (Exception exception)
            {
                // The log gets only a fixed message; the full exception text goes into the
                // response body.
                logger.LogEvent("Set Auto Checking Exception");

                errorData.error.key = "SET_AUTO_CHECKING_UNKNOWN_ERROR";
                errorData.error.message = "Set Auto Checking Exception";
                errorData.error.exception = exception.ToString();

                return StatusCode(StatusCodes.Status400BadRequest, errorData);
            }
        }

        [HttpPost]
        [Route("closeStatusSetting")]
        [ProducesResponseType(typeof(bool), StatusCodes.Status200OK)]
        public ObjectResult SetCloseStatusSetting([FromBody] CloseStatusSetting closeStatusSetting)
        {
            try
            {
                AutoUpdateUCO.SetCloseStatus(closeStatusSetting.closeStatus);
                // On success the requested close status is echoed back.
                return StatusCode(StatusCodes.Status200OK, closeStatusSetting.closeStatus);
            }
            catch (Exception exception)
            {
                logger.LogEvent("Set Close Status Exception");

                errorData.error.key = "SET_CLOSE_STATUS_UNKNOWN_ERROR";
                errorData.error.message = "Set Close Status Exception";
                errorData.error.exception = exception.ToString();

                return StatusCode(StatusCodes.Status400BadRequest, errorData);
            }
        }

        [HttpGet]
        [Route("message")]
        [ProducesResponseType(typeof(string), StatusCodes.Status200OK)]
        public ObjectResult GetMessage()
        {
            try
            {
                string message = AutoUpdateUCO.GetMessage();
                return StatusCode(StatusCodes.Status200OK, message);
            }
            catch (Exception exception)
            {
                logger.LogEvent("Get Message Exception");

                errorData.error.key = "GET_MESSAGE_UNKNOWN_ERROR";
                errorData.error.message = "Get Message Exception";
                errorData.error.exception = exception.ToString();

                return StatusCode(StatusCodes.Status400BadRequest, errorData);
            }
        }

        [HttpGet]
        [Route("state")]
        [ProducesResponseType(typeof(StateItem), StatusCodes.Status200OK)]
        public ObjectResult GetState()
        {
            try
            {
                // The shared state is turned into JSON text by Newtonsoft, and that text is what
                // the response carries.
                string state = JsonConvert.SerializeObject(stateItem);
                return StatusCode(StatusCodes.Status200OK, state);
            }
            catch (Exception exception)
            {
                logger.LogEvent("Get State Exception");

                errorData.error.key = "GET_STATES_UNKNOWN_ERROR";
                errorData.error.message = "Get State Exception";
                errorData.error.exception = exception.ToString();

                return StatusCode(StatusCodes.Status400BadRequest, errorData);
            }
        }

        [HttpPost]
        [ProducesResponseType(typeof(int), StatusCodes.Status200OK)]
        public ObjectResult Post()
        {
            try
            {
                // Success is answered with an empty string body.
                AutoUpdateUCO.UpdateNewVersion();
                return StatusCode(StatusCodes.Status200OK, "");
            }
            catch (Exception exception)
            {
                logger.LogEvent("Update New TPP version Exception");

                errorData.error.key = "UPDATE_NEW_VERSION_UNKNOWN_ERROR";
                errorData.error.message = "Update New TPP version Exception";
                errorData.error.exception = exception.ToString();

                return StatusCode(StatusCodes.Status400BadRequest, errorData);
            }
        }

        [HttpPost]
        [Route("cloudPackage")]
        [ProducesResponseType(typeof(int), StatusCodes.Status200OK)]
        public ObjectResult CheckCloudPackage()
        {
            try
            {
                // The library reports its outcome as an HTTP-style status code, not as an
                // exception.
                int status = AutoUpdateUCO.GetNewVersionInfo();

                // Both 200 and 404 count as success here; for example, 404 gives 200 with an empty
                // body, while 500 gives 400 with errorData.
                if (status != StatusCodes.Status200OK && status != StatusCodes.Status404NotFound)
                {
                    logger.LogEvent("Get Cloud Package Exception");

                    errorData.error.key = "GET_CLOUD_PACKAGE_UNKNOWN_ERROR";
                    errorData.error.message = "Get Cloud Package Exception";

                    return StatusCode(StatusCodes.Status400BadRequest, errorData);
                }

                return StatusCode(StatusCodes.Status200OK, "");
            }
            catch (Exception exception)
            {
                logger.LogEvent("Get Cloud Package Exception");

                errorData.error.key = "GET_CLOUD_PACKAGE_UNKNOWN_ERROR";
                errorData.error.message = "Get Cloud Package Exception";
                errorData.error.exception = exception.ToString();

                return StatusCode(StatusCodes.Status400BadRequest, errorData);
            }
        }

        [HttpPost]
        [Route("lastCheck")]
        [ProducesResponseType(typeof(int), StatusCodes.Status200OK)]
        public ObjectResult LastCheck()
        {
            try
            {
                // The updater is removed before a fresh automatic check runs. Clearing the shared
                // state afterwards means the next GetState call returns an empty state.
                AutoUpdateUCO.RemoveUpdater();
                AutoUpdateUCO.AutoCheckUpdate();
                stateItem.data.state = "";
                return StatusCode(StatusCodes.Status200OK, "");
            }
            catch (Exception exception)
            {
                logger.LogEvent("Get Last Checked Time Exception");

                errorData.error.key = "GET_LAST_CHECKED_TIME_UNKNOWN_ERROR";
                errorData.error.message = "Get Last Checked Time Exception";
                errorData.error.exception = exception.ToString();

                return StatusCode(StatusCodes.Status400BadRequest, errorData);
            }
        }
    }
}
