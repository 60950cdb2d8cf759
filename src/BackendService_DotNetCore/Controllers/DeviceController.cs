/*
 * Endpoints under api/v1/utility/device that scan for devices and keep the current device list in
 * the static Setting class, which other controllers share. The two scan POSTs store the login and
 * scan parameters in Setting. Put later reuses those stored parameters to rescan, so it depends on
 * one of the scans having run first. Delete edits the cached list directly, and the firewall check
 * returns a fixed value. Every handler catches exceptions, fills the shared Setting.errorData
 * object and returns it with an error status.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using DeviceProvisionToolLibrary;
namespace BackendService_DotNetCore.Controllers
{
    /// <summary>
    /// device related restful api
    /// </summary>
    [Route("api/v1/utility/device")]
    [ApiController]
    public class DeviceController : ControllerBase
    {
        /// <summary>
        /// platform scan and device scan in this platform
        /// </summary>
        /// <param name="parameterForPlatformAndDeviceScanning"></param>
        /// <returns></returns>
        [HttpPost]
        [ProducesResponseType(typeof(TpeAndPlatformList), 200)]
        public async Task<ObjectResult> ScanPlatformPostAsync([FromBody] ParameterForPlatformAndDeviceScanning parameterForPlatformAndDeviceScanning)
        {
            // GetScanDevices fills this object through its ref parameter. The same object becomes
            // the 200 body, and its data.platformDevices is cached at the end.
            var returnValue = new TpeAndPlatformList();
            try
            {
                // Empties the save directory, including subfolders, before a new platform scan
                // starts.
                FileController.DeleteDirectory(Setting.savePath, recursive: true);
                // Polls every five seconds while Setting.scaning is true, so a second scan waits
                // until that flag is cleared. Thread.Sleep blocks the request thread for the whole
                // wait.
                while (Setting.scaning)
                {
                    Thread.Sleep(5000);
                }
                // The request's tpeDeviceAccount becomes the stored scan parameters, so a later
                // Put rescans with these userName, password and timeout values.
                Setting.parameterForDeviceScanning = parameterForPlatformAndDeviceScanning.tpeDeviceAccount;
                Setting.deviceLogin = new DeviceLogin { acceptEULA = true, name = parameterForPlatformAndDeviceScanning.tpeDeviceAccount.userName, password = parameterForPlatformAndDeviceScanning.tpeDeviceAccount.password };
                Setting.platformAccount = parameterForPlatformAndDeviceScanning.platformAccount;
                // Sets the shared job status to "canceling", as the tpe scan and JobController's
                // Patch also do.
                Setting.jobStatus.allJobsCompleted = "canceling";
                Setting.platformDeviceList.Clear();
                // Clear empties the old list object before the field is pointed at the new result,
                // so any other holder of the old reference also sees it empty.
                Setting.deviceList.Clear();
                Setting.deviceList = ScanDeviceUCO.GetScanDevices(ref returnValue);
                Setting.platformDeviceList = returnValue.data.platformDevices;
                return StatusCode(200, returnValue);
            }
            catch (Exception ex)
            {
                // Unlike the other handlers here, which return 400, this failure returns 500.
                Setting.logger.LogEvent("Scan device: Unknown Error: {0}", ex);
                Setting.errorData.error.key = "SCAN_DEVICE_UNKNOWN_ERROR";
                Setting.errorData.error.message = "Scan device: Unknown Error";
                Setting.errorData.error.exception = ex.ToString();
                return StatusCode(500, Setting.errorData);
            }
        }

        /// <summary>
        /// device scanning
        /// </summary>
        /// <param name="parameterForDeviceScanning"></param>
        /// <returns></returns>
        [HttpPost]
        [Route("tpe")]
        [ProducesResponseType(typeof(DeviceInfoList), 200)]
        public ObjectResult Post([FromBody] ParameterForDeviceScanning parameterForDeviceScanning)
        {
            var returnValue = new DeviceInfoList();
            try
            {
                // Sets the shared job status to "canceling" before the scan, the same as the
                // platform scan.
                Setting.jobStatus.allJobsCompleted = "canceling";
                // Makes sure the plan and save folders exist before devices are scanned.
                FileController.CreateDirectory(Setting.loadPlanPath);
                FileController.CreateDirectory(Setting.savePath);

                Setting.parameterForDeviceScanning = parameterForDeviceScanning;
                Setting.deviceLogin = new DeviceLogin { acceptEULA = true, name = parameterForDeviceScanning.userName, password = parameterForDeviceScanning.password };
                List<DeviceInfo> deviceList = new List<DeviceInfo>();
                // The local list is filled through the ref parameter, using the request's
                // credentials and timeout.
                DeviceListUCO.ScanDevices(ref deviceList, parameterForDeviceScanning.userName, parameterForDeviceScanning.password, parameterForDeviceScanning.timeout);
                Setting.deviceList.Clear();
                Setting.deviceList = deviceList;
                Setting.logger.LogEvent("Scan device List count : " + Setting.deviceList.Count);
                returnValue.data = deviceList;
                // count always equals the number of entries in data.
                returnValue.count = deviceList.Count;
                return StatusCode(200, returnValue);
            }
            catch (Exception ex)
            {
                Setting.logger.LogEvent("Scan device: Unknown Error : {0}", ex);
                Setting.errorData.error.key = "SCAN_DEVICE_UNKNOWN_ERROR";
                Setting.errorData.error.message = "Scan device: Unknown Error";
                Setting.errorData.error.exception = ex.ToString();
                return StatusCode(400, Setting.errorData);
            }
        }

        /// <summary>
        /// add specific device
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        [HttpPut]
        [ProducesResponseType(typeof(DeviceInfo), 200)]
        public ObjectResult Put([FromBody] DeviceMacAddress data)
        {
            int returnCode = 200;
            DeviceInfo returnValue = null;
            try
            {
                List<DeviceInfo> deviceList = new List<DeviceInfo>();
                // Rescans with the parameters stored by the last scan POST. If none is stored and
                // the field is null, this dereference throws and the catch returns 400.
                DeviceListUCO.ScanDevices(ref deviceList, Setting.parameterForDeviceScanning.userName, Setting.parameterForDeviceScanning.password, Setting.parameterForDeviceScanning.timeout);
                // Takes the first device whose macAddress Equals the requested one. The break
                // stops at that match, so later duplicates are ignored.
                for (int i = 0; i < deviceList.Count; i++)
                {
                    if (deviceList[i].macAddress.Equals(data.macAddress))
                    {
                        returnValue = deviceList[i];
                        break;
                    }
                }
                // Replaces the cached list with the fresh scan even when no device matched.
                Setting.deviceList = deviceList;
                if (returnValue != null)
                {
                    return StatusCode(returnCode, returnValue);
                }
                else
                {
                    Setting.logger.LogEvent("Add device: device is null");
                    Setting.errorData.error.key = "ADD_DEVICE_IS_NULL";
                    Setting.errorData.error.message = "Add device: device is null";
                    // Clears the exception text because errorData is shared, so text from an
                    // earlier error would otherwise be returned with this 404.
                    Setting.errorData.error.exception = null;
                    return StatusCode(404, Setting.errorData);
                }
                
            }
            catch (Exception ex)
            {
                Setting.logger.LogEvent("Add device: Unknown Error : {0}", ex);
                Setting.errorData.error.key = "ADD_DEVICE_UNKNOWN_ERROR";
                Setting.errorData.error.message = "Add device: Unknown Error";
                Setting.errorData.error.exception = ex.ToString();
                return StatusCode(400, Setting.errorData);
            }
        }

        /// <summary>
        /// delete device in the device list
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        [HttpDelete]
        public ObjectResult Delete(DeviceMacAddress data)
        {
            try
            {
                // Works on the same list instance held in Setting.deviceList, so Remove changes
                // the cached list itself.
                List<DeviceInfo> deviceList = Setting.deviceList;
                for (int i = 0; i < deviceList.Count; i++)
                {
                    if(deviceList[i].macAddress.Equals(data.macAddress))
                    {
                        // Removes only the first device with a matching MAC. The break exits
                        // before the shifted indexes could be read.
                        deviceList.Remove(deviceList[i]);
                        break;
                    }
                }
                Setting.deviceList = deviceList;
                // Returns 200 with an empty string whether or not any device matched.
                return StatusCode(200, "");
            }
            catch (Exception ex)
            {
                Setting.logger.LogEvent("Delete device: Unknown Error : {0}", ex);
                Setting.errorData.error.key = "DELETE_DEVICE_UNKNOWN_ERROR";
                Setting.errorData.error.message = "Delete device: Unknown Error";
                Setting.errorData.error.exception = ex.ToString();
                return StatusCode(400, Setting.errorData);
            }
        }

        /// <summary>
        /// check the active device can be linked 
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        [Route("firewall")]
        public ObjectResult GetFirewall()
        {
            try
            {   bool returnValue = true;
                return StatusCode(200, returnValue);
            }
            catch (Exception ex)
            {
                Setting.errorData.error.key = "GET_FIREWALL_UNKNOWN_ERROR";
                Setting.errorData.error.message = "Get Firewall: Unknown Error";
                Setting.errorData.error.exception = ex.ToString();
                Setting.logger.LogEvent("Get Firewall: Unknown Error");
                return StatusCode(400, Setting.errorData);
            }
        }
    }
}
