/*
 * Reads and sets LEDs on a device through /api/v1/device/leds, logging in again for each request.
 * SetLed builds its JSON payload by serialising the nested SIGNAL and PROGRAMMABLE1 classes. It
 * renames their keys by string replacement and can splice two JSON objects into one. It then
 * retries the PUT on server or no-response statuses.
 */
using System.Diagnostics;

using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DeviceProvisionToolLibrary
{
    public class LedUCO
    {

        /// <summary>
        /// Logs in with a new DeviceApi on each call and returns the response body. The status code
        /// comes back through the ref argument.
        /// </summary>
        public static string GetLed(string ipAddress, ref int statusCode, Login deviceLogin)
        {
            string content = string.Empty;
            //Trigger Led API on  device
            DeviceTask deviceTask = new DeviceTask();
            deviceTask.method = "GET";
            deviceTask.path = "/api/v1/device/leds";
            DeviceApi deviceApi = new DeviceApi(deviceLogin, ipAddress);
            deviceApi.Execute(deviceTask, ref statusCode, ref content);
            return content;
        }
        public static int SetLed(string ipAddress, string result, Login deviceLogin, string modelName)
        {

            // A null model name, or one without "AIG-301", returns 200 without contacting the
            // device, so callers see the same result as a success.
            if (modelName == null || !(modelName.Contains("AIG-301")))
                return 200;

            // Temp LED action
            int statusCode = 0;
            string content = string.Empty;

            DeviceTask deviceTask = new DeviceTask();
            deviceTask.method = "PUT";
            deviceTask.path = "/api/v1/device/leds";
            string apiData = string.Empty;
            string allSignalData = string.Empty, programData = string.Empty;
            // Merges two objects by text. The closing brace is cut from the signal JSON and the
            // opening brace from the programmable JSON, and the two are joined with a comma into
            // one object with seven LED keys. "off" sends only the programmable LED. An unmatched
            // result leaves the payload empty, and it is still sent.
            switch (result)
            {
                case "succeed":
                    allSignalData = SetAllSignalLed("off");
                    allSignalData = allSignalData.Substring(0, allSignalData.Length - 1);
                    programData = SetProgrammableLed("on");
                    apiData = allSignalData + "," + programData.Substring(1, programData.Length - 1);
                    break;
                case "failed":
                    allSignalData = SetAllSignalLed("on");
                    allSignalData = allSignalData.Substring(0, allSignalData.Length - 1);
                    programData = SetProgrammableLed("off");
                    apiData = allSignalData + "," + programData.Substring(1, programData.Length - 1);
                    break;
                case "running":
                    allSignalData = SetAllSignalLed("off");
                    allSignalData = allSignalData.Substring(0, allSignalData.Length - 1);
                    programData = SetProgrammableLed("blink");
                    apiData = allSignalData + "," + programData.Substring(1, programData.Length - 1);
                    break;
                case "off":
                    apiData = SetProgrammableLed("off");
                    break;
                default:
                    break;
            }

            deviceTask.payload = apiData;
            int retryCount = 0;
            // Up to 3 attempts, each with a fresh login. A 401 login stops before any request and
            // returns 0. Only statuses 500, 502 and 0 are retried; for example, three 500s end
            // with retryCount 3 and return 500.
            do
            {
                DeviceApi deviceApi = new DeviceApi(deviceLogin, ipAddress);
                if (deviceApi.loginStatus == 401)
                    break;
                deviceApi.Execute(deviceTask, ref statusCode, ref content);
                Debug.WriteLine("{0} {1} Led statusCode : {2}", ipAddress, result, statusCode);
                Setting.logger.LogEvent(ipAddress + " " + result + " Led statusCode :  " + statusCode);
                if (statusCode == 200)
                    break;
                retryCount++;
                if (statusCode != 500 && statusCode != 502 && statusCode != 0)
                    break;
            }
            while (retryCount < 3);
            return statusCode;
        }

        private static string SetProgrammableLed(string mode)
        {
            string apiData;
            ProgrammableLedData programmableLedData = new ProgrammableLedData();
            PROGRAMMABLE1 programableLed = new PROGRAMMABLE1();
            programableLed.mode = mode;
            // The timer is fixed at 3, and timeoutMode repeats mode.
            programableLed.timer = 3;
            programableLed.timeoutMode = mode;
            programmableLedData.PROGRAMMABLE1 = programableLed;
            apiData = JsonConvert.SerializeObject(programmableLedData, Formatting.Indented);
            // The property name has no hyphen, so the key is renamed in the serialised text. The
            // Replace acts on the whole string, but no mode value contains this text.
            apiData = apiData.Replace("PROGRAMMABLE1", "PROGRAMMABLE1-2");
            return apiData;
        }

        private static string SetAllSignalLed(string mode)
        {
            SignalLedData signalLedData = new SignalLedData();
            SIGNAL alldata = new SIGNAL();
            alldata.mode = mode;
            alldata.timer = 3;
            alldata.timeoutMode = mode;
            // The same SIGNAL instance is assigned to all six entries, so they serialise
            // identically.
            signalLedData.SIGNAL11 = alldata;
            signalLedData.SIGNAL12 = alldata;
            signalLedData.SIGNAL13 = alldata;
            signalLedData.SIGNAL21 = alldata;
            signalLedData.SIGNAL22 = alldata;
            signalLedData.SIGNAL23 = alldata;

            string apiData = JsonConvert.SerializeObject(signalLedData, Formatting.Indented);
            // Inserts a hyphen into each key, for example SIGNAL23 becomes SIGNAL2-3.
            apiData = apiData.Replace("SIGNAL1", "SIGNAL1-").Replace("SIGNAL2", "SIGNAL2-");

            return apiData;
        }

        /// <summary>
        /// Shape of each signal LED entry written into the payload.
        /// </summary>
        public class SIGNAL
        {
            public string mode { get; set; }
            public int timer { get; set; }
            public string timeoutMode { get; set; }
        }

        public class PROGRAMMABLE1
        {
            public string mode { get; set; }
            public int timer { get; set; }
            public string timeoutMode { get; set; }
        }

        public class ProgrammableLedData
        {
            public PROGRAMMABLE1 PROGRAMMABLE1 { get; set; }
        }

        public class SignalLedData
        {
            public SIGNAL SIGNAL11 { get; set; }
            public SIGNAL SIGNAL12 { get; set; }
            public SIGNAL SIGNAL13 { get; set; }
            public SIGNAL SIGNAL21 { get; set; }
            public SIGNAL SIGNAL22 { get; set; }
            public SIGNAL SIGNAL23 { get; set; }
        }
    }
}
