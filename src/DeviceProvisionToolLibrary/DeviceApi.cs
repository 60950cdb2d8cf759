/*
 * Sends REST calls to one host, using a token chosen by the constructor. The login constructors
 * get a token through LoginDevice.GetLogin and prefix it with "Bearer ". The hostname/key
 * constructor signs a shared access signature with createToken, and another constructor takes a
 * token as given. Execute sends one DeviceTask over HTTPS with the Authorization prefix followed
 * by the token. The tasks can come from GetDeviceTaskList, which reads them from a JSON file.
 * ExecuteAWS uploads certificate files, and HttpExecute is a static GET with no authorization.
 */
using System.Data;
using RestSharp;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Diagnostics;
using System.Globalization;
using Newtonsoft.Json;
using System.Net.Http;

namespace DeviceProvisionToolLibrary
{
    public class DeviceApi
    {
        public string ip { get; set; }
        public string token { get; set; }
        public string ek { get; set; }
        public string symmetricKey { get; set; }
        public string regid { get; set; }
        public string env { get; set; }
        /// <summary>
        /// Set only by the (Login, ip) constructor, from GetLogin's return value; the other
        /// constructors leave it at 0.
        /// </summary>
        public int loginStatus { get; set; }
        /// <summary>
        /// Prefix written before the token in Execute's header. The login constructors set it to
        /// "Bearer ", and the token and signature constructors set it to empty, so the header is
        /// either "Bearer &lt;token&gt;" or the token alone.
        /// </summary>
        public string Authorization { get; set; }
        public DeviceInfo deviceInfo { get; set; }
        public DeviceApi()
        {
            token = string.Empty;
            Authorization = string.Empty;
        }
        public DeviceApi(string hostname, string token)
        {
            this.ip = hostname;
            this.token = token;
            Authorization = string.Empty;
        }
        public DeviceApi(Login login, string ip)
        {
            string token = string.Empty;
            this.ip = ip;
            loginStatus = LoginDevice.GetLogin(login, ip, "/api/v1/auth", ref token);
            this.token = token;
            Authorization = "Bearer ";
        }
        /// <summary>
        /// Maps an environment name to a cloud host: "dev" and "develop" share one host, and any
        /// other unmatched name falls to the last host. This constructor logs in at /api/v1/login
        /// rather than /api/v1/auth, and it discards GetLogin's result, so loginStatus stays 0.
        /// </summary>
        public DeviceApi(string env, Login login)
        {
            string token = string.Empty;
            string ip;
            if (env.Equals("prod"))
                ip = "demo.cloud-prod.example";
            else if (env.Equals("dev"))
                ip = "dev.cloud-service.example";
            else if (env.Equals("stage"))
                ip = "stage.cloud-service.example";
            else if (env.Equals("develop"))
                ip = "dev.cloud-service.example";
            else
                ip = "cloud-service.example";

            LoginDevice.GetLogin(login, ip, "/api/v1/login", ref token);
            this.ip = ip;
            this.token = token;
            Authorization = "Bearer ";
        }
        public DeviceApi(DeviceInfo deviceInfo, Login login)
        {
            this.deviceInfo = deviceInfo;
            this.ip = deviceInfo.ipv6Address;
            string token = string.Empty;
            LoginDevice.GetLogin(login, ip, "/api/v1/auth", ref token);
            this.token = token;
            Authorization = "Bearer ";
        }

        public DeviceApi(string hostname, string keyName, string key)
        {
            SetHost(hostname, keyName, key);
        }
        /// <summary>
        /// The signature expires 60 seconds after it is made. Authorization is emptied so that the
        /// header carries only the signature text.
        /// </summary>
        public void SetHost(string hostname, string keyName, string key)
        {
            this.ip = hostname;
            this.token = createToken(hostname, keyName, key, 60);
            Authorization = string.Empty;
        }


        public void Execute(DeviceTask deviceTask, ref int statusCode, ref string content)
        {
            // Reset so that callers see 0 if no status is assigned later; LedUCO treats 0 as a
            // case to retry.
            statusCode = 0;
            string hostname;
            // ServicePointManager is process-wide, so this setting of TLS 1.2 applies to every
            // later connection in the process, not just this client.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            hostname = string.Format("https://{0}", ip);
            var client = new RestClient(hostname);

            var request = new RestRequest(deviceTask.path, GetMethod(deviceTask.method));
            request.RequestFormat = DataFormat.Json;
            // RestSharp takes the timeout in milliseconds, so this is 300 seconds.
            request.Timeout = 300 * 1000;
            request.AddHeader("Content-Type", "application/json");
            request.AddHeader("Authorization", Authorization + token);
            // The payload is attached as the raw JSON body whatever the method is, GET included.
            request.AddParameter("application/json", deviceTask.payload, ParameterType.RequestBody);
            // Pauses 300 ms before every request, which spaces out successive calls to the device.
            Thread.Sleep(300);
            IRestResponse response = client.Execute(request);
            content = response.Content;
            statusCode = (int)response.StatusCode;
            // Only non-200 responses are logged. The content and status are still returned to the
            // caller in every case.
            if (statusCode != 200)
            {
                Setting.logger.LogEvent(string.Format("[Info]:Status code = {0} ,content = {1} ,ip = {2} ,api = {3}", statusCode, content, ip, deviceTask.path));
            }
        }
        /// <summary>
        /// Sends a multipart PUT to /api/v1/aws carrying the provisioning JSON and three
        /// certificate files. It always uses "Bearer " plus the token, ignoring the Authorization
        /// property. Any exception is turned into status 400, and responseString is left as it was.
        /// </summary>
        public int ExecuteAWS(string payload, string caCertFile, string caPkFile, string rootCaCertFile, ref string responseString)
        {
            int statusCode = 0;
            try
            {
                string hostname = string.Empty;
                Certificates.Instance.GetCertificatesAutomatically();
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;


                hostname = string.Format("https://{0}", ip);
                var client = new RestClient(hostname);

                var request = new RestRequest("/api/v1/aws", Method.PUT);
                request.RequestFormat = DataFormat.Json;
                request.Timeout = -1;
                request.AddHeader("Content-Type", "multipart/form-data");
                request.AddHeader("Authorization", "Bearer " + token);
                request.AddParameter("provisioning", payload, ParameterType.RequestBody);
                request.AddFile("caCertFile", caCertFile);
                request.AddFile("caPkFile", caPkFile);
                request.AddFile("rootCaCertFile", rootCaCertFile);
                IRestResponse response = client.Execute(request);


                string strResponse = response.Content;
                responseString = strResponse;

                Debug.WriteLine("Response: {0}", strResponse);
                statusCode = (int)response.StatusCode;
                Debug.WriteLine(string.Format("[Info]:Status code = {0}", statusCode));
            }
            catch (Exception e)
            {
                statusCode = 400;
                Debug.WriteLine("Set AWS with certificate file on the target device  Exception : {0}", e);
                Setting.logger.LogEvent("Set AWS with certificate file on the target device Exception : {0}", e);
            }

            return statusCode;
        }


        /// <summary>
        /// Static, so no host or token is involved: path must be a full URL and is used as the
        /// client base. The GET has a 5 second timeout and no Authorization header.
        /// </summary>
        public static void HttpExecute(string path, ref int statusCode, ref string content)
        {
            statusCode = 0;
            string hostname;
            Certificates.Instance.GetCertificatesAutomatically();
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            hostname = string.Format("{0}", path);
            var client = new RestClient(hostname);

            var request = new RestRequest(string.Empty, Method.GET);
            request.RequestFormat = DataFormat.Json;
            request.Timeout = 5 * 1000;
            request.AddHeader("Content-Type", "application/json");

            IRestResponse response = client.Execute(request);
            content = response.Content;
            statusCode = (int)response.StatusCode;
        }
        #region Util
        /// <summary>
        /// The match is exact and case-sensitive. "post", "HEAD" or null all fall to GET.
        /// </summary>
        public Method GetMethod(string methodString)
        {
            Method method = Method.GET;

            switch (methodString)
            {
                case "GET":
                    method = Method.GET;
                    break;
                case "POST":
                    method = Method.POST;
                    break;
                case "PUT":
                    method = Method.PUT;
                    break;
                case "PATCH":
                    method = Method.PATCH;
                    break;
                case "DELETE":
                    method = Method.DELETE;
                    break;
                default:
                    method = Method.GET;
                    break;
            }

            return method;
        }
        /// <summary>
        /// Builds the string to sign as the URL-encoded resource, a newline and the expiry, then
        /// signs it with HMAC-SHA256 under the base64-decoded key. The key must be valid base64, or
        /// Convert.FromBase64String throws. For example, at 1,000 seconds past the Unix epoch with
        /// expiryInSeconds 60, both the signed text and se= end in 1060.
        /// </summary>
        public static string createToken(string resourceUri, string keyName, string key, int expiryInSeconds)
        {
            TimeSpan sinceEpoch = DateTime.UtcNow - new DateTime(1970, 1, 1);
            var expiry = Convert.ToString((int)sinceEpoch.TotalSeconds + expiryInSeconds);
            var stringToSign = WebUtility.UrlEncode(resourceUri) + "\n" + expiry;
            var hmac = new HMACSHA256(Convert.FromBase64String(key));
            var signature = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(stringToSign)));

            var token = string.Format(CultureInfo.InvariantCulture, "SharedAccessSignature sr={0}&sig={1}&se={2}", WebUtility.UrlEncode(resourceUri), WebUtility.UrlEncode(signature), expiry);
            // The skn field is appended only when a key name is given; otherwise the token ends at
            // se=.
            if (!string.IsNullOrEmpty(keyName))
            {
                token = token + "&skn=" + keyName;
            }

            return token;
        }

        /// <summary>
        /// Reads only the top-level "steps" key; every other key is ignored. Each step must have
        /// target, description, path, method and post entries, and the step's "post" value becomes
        /// the task's payload. A missing entry makes the dictionary indexer throw.
        /// </summary>
        public static List<DeviceTask> GetDeviceTaskList(string jsonFile)
        {
            List<DeviceTask> taskList = new List<DeviceTask>();

            string json = File.ReadAllText(jsonFile);

            Dictionary<string, dynamic> points = JsonConvert.DeserializeObject<Dictionary<string, dynamic>>(json);

            foreach (var point in points)
            {
                if (point.Key.Equals("steps"))
                {
                    // The value was deserialized as a generic token, so it is turned back into
                    // text and parsed again, this time as a list of string-keyed dictionaries.
                    List<Dictionary<string, dynamic>> steps = JsonConvert.DeserializeObject<List<Dictionary<string, dynamic>>>(point.Value.ToString());
                    foreach (dynamic step in steps)
                    {
                        DeviceTask deviceTask = new DeviceTask();

                        deviceTask.target = step["target"].ToString();
                        deviceTask.description = step["description"].ToString();
                        deviceTask.path = step["path"].ToString();
                        deviceTask.method = step["method"].ToString();
                        deviceTask.payload = step["post"].ToString();

                        taskList.Add(deviceTask);
                    }

                }
            }

            return taskList;
        }
        #endregion

        /// <summary>
        /// Expands a list whose first element is a JSON array in text form. "[]" empties the list.
        /// For example, the element ["a","b"] (9 chars) becomes a","b after Substring(2, 5) strips
        /// the brackets and outer quotes. Removing the quotes leaves a,b, which is split into "a"
        /// and "b". Only the first element is parsed; the other elements are dropped by the Clear.
        /// </summary>
        public static void ResetDeviceIpList(List<string> deviceListTemp)
        {
            if (deviceListTemp == null || deviceListTemp.Count == 0)
                return;
            if (deviceListTemp[0].Equals("[]"))
                deviceListTemp.Clear();

            if (deviceListTemp.Count > 0)
            {
                if (deviceListTemp[0].Contains("\"]"))
                {
                    string temp = deviceListTemp[0];
                    temp = temp.Substring(2, temp.Length - 4).Replace("\"", "");

                    string[] deviceIpList = temp.Split(',');
                    deviceListTemp.Clear();

                    for (int idx = 0; idx < deviceIpList.Length; idx++)
                    {
                        deviceListTemp.Add(deviceIpList[idx]);
                    }
                }
            }
        }
    }
}
