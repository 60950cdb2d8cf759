/*
 * Logs in to a device's HTTPS API, returns the HTTP status and passes back the bearer token.
 * GetLogin serialises a Login subtype to JSON and POSTs it with RestSharp. When the response body
 * mentions "token", it deserialises the body into Root to read data.token. The Login types use
 * opt-in serialisation, so only [JsonProperty] members are sent.
 */
using System.Collections.Generic;
using System.Net.Http;
using Newtonsoft.Json;
using System.Net;
using System;
using System.Diagnostics;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

using System.Net.Http.Headers;
using RestSharp;

namespace DeviceProvisionToolLibrary
{
    public class LoginDevice
    {
        /// <summary>
        /// Returns the response status code, or 0 when RestSharp gets no HTTP response. deviceToken
        /// changes only when the body contains "token", so a failed login leaves the caller's value
        /// as it was.
        /// </summary>
        public static int GetLogin(Login loginInfo, string ipAddress, string path, ref string deviceToken)
        {
            int statusCode = 0;
            try
            {



                string url = string.Empty;
                // Serialised with the runtime type, so a DlmLogin sends email and password, and a
                // DeviceLogin sends acceptEULA, name and password.
                string postData = JsonConvert.SerializeObject(loginInfo, Formatting.Indented);


                // Certificates are set up and TLS 1.2 is selected before the client is created;
                // the ServicePointManager setting is process-wide.
                Certificates.Instance.GetCertificatesAutomatically();
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                // ipAddress is used as the host exactly as given, so an IPv6 address must already
                // be bracketed, as FindPlatform stores it.
                url = string.Format("https://{0}", ipAddress);
                var client = new RestClient(url);

                var request = new RestRequest(path, Method.POST);
                request.RequestFormat = DataFormat.Json;
                // The timeout is in milliseconds, 3 s.
                request.Timeout = 3000;
                request.AddHeader("Content-Type", "application/json");
                request.AddHeader("Authorization", "Bearer " );
                request.AddParameter("application/json", postData, ParameterType.RequestBody);

                var loginResponse = client.Execute(request);

               string resultString = loginResponse.Content;
                if (resultString.IndexOf("token") != -1)
                {
                    Root tokenJson = JsonConvert.DeserializeObject<Root>(resultString);
                    deviceToken = tokenJson.data.token;
                }

                statusCode = (int)loginResponse.StatusCode;
            }
            catch (WebException ex)
            {
                var errorResponse = (HttpWebResponse)ex.Response;
                if (errorResponse != null)
                {
                    statusCode = (int)errorResponse.StatusCode;
                }
                Debug.WriteLine(string.Format("Get access token for {0}...Fail (exception code = {1})", ipAddress, statusCode));
            }

            return statusCode;
        }
    }


    /// <summary>
    /// Opt-in base, so JsonConvert serialises only the [JsonProperty] members that each subtype
    /// declares.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public abstract class Login
    {
    }
    [JsonObject(MemberSerialization.OptIn)]
    public class DlmLogin : Login
    {
        [JsonProperty]
        public string email { get; set; }

        [JsonProperty]
        public string password { get; set; }
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class DeviceLogin : Login
    {
        [JsonProperty]
        public bool acceptEULA { get; set; }
        [JsonProperty]
        public string name { get; set; }
        [JsonProperty]
        public string password { get; set; }
    }
    [JsonObject(MemberSerialization.OptIn)]
    public class Token
    {
        [JsonProperty]
        public string token { get; set; }
    }

    public class RolesItem
    {
        public int id { get; set; }
        public string name { get; set; }
        public string description { get; set; }
        public string users { get; set; }
    }

    public class User
    {
        public int id { get; set; }
        public string createdAt { get; set; }
        public string name { get; set; }
        public string email { get; set; }
        public List<RolesItem> roles { get; set; }
        public string isActive { get; set; }
        public string loginAt { get; set; }
        public string expiredAfter { get; set; }
        public string changedPasswordAt { get; set; }
        public int lastReadLogID { get; set; }
        public List<string> permissions { get; set; }
    }

    public class Data
    {
        public string token { get; set; }
        public User user { get; set; }
    }

    /// <summary>
    /// Root, Data and User mirror the login response body; GetLogin reads only data.token.
    /// </summary>
    public class Root
    {
        public Data data { get; set; }
    }
}
