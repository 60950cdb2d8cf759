/*
 * Exercises the plan routes end to end through the in-process host. One helper posts a multipart
 * plan made of JSON sections and two small files. Another downloads the plan's password-protected
 * zip package, and a third uploads that package back with a password. Each test starts from
 * settings reset by the ProgramFactory fixture. Dispose empties the static Setting plan state and
 * device list, which every test class reads. A random plan name per instance keeps package file
 * names apart between tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using DeviceProvisionToolLibrary;
using Ionic.Zip;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DeviceProvisionTool.Tests
{
    public class PlanPackageTests : IClassFixture<ProgramFactory>, IDisposable
    {
        /// <summary>
        /// Base route; the tests append the plan id and suffixes such as /status, /overview,
        /// /loadedPlanList and /selectLoadedPlan.
        /// </summary>
        private const string Plan = "/api/v1/utility/plan";
        /// <summary>
        /// Sent in the planProtection section; the downloaded zip entries are encrypted with it,
        /// and loading or selecting the package needs it again.
        /// </summary>
        private const string Password = "Plan#Secret1";
        /// <summary>
        /// Kept as a constant so the overview test can compare it, as parsed JSON, with the
        /// cloud-service post the server returns after a download and load round trip.
        /// </summary>
        private const string DlmPost = "{\"email\":\"provisioner@example.com\",\"password\":\"Dlm@2026\",\"enableAutoConnect\":true,\"reconnectInterval\":60,\"projectName\":\"Factory A\"}";
        private readonly HttpClient client;
        /// <summary>
        /// Eight hex characters of a fresh GUID, so each test instance gets its own plan name and
        /// therefore its own zip file name in the loaded-plan folder.
        /// </summary>
        private readonly string planName = "plan-" + Guid.NewGuid().ToString("N").Substring(0, 8);

        public PlanPackageTests(ProgramFactory factory)
        {
            // Puts back the shipped settings JSON, so this test does not see settings another test
            // rewrote.
            factory.ResetSettings();
            client = factory.Client();
        }

        /// <summary>
        /// Setting fields are static, so a loaded plan or device list left by one test would
        /// otherwise be seen by later tests in any class.
        /// </summary>
        public void Dispose()
        {
            Setting.PlanContent = new PlanContent();
            Setting.PlanUCO = new PlanUCO();
            Setting.deviceList = new List<DeviceInfo>();
        }

        /// <summary>
        /// The body is attached as the assertion message, so a wrong status shows the server's
        /// reply; the body is parsed as JSON for error replies too, so an empty body makes
        /// JToken.Parse throw.
        /// </summary>
        private static async Task<JToken> Read(HttpResponseMessage response, HttpStatusCode expected = HttpStatusCode.OK)
        {
            string body = await response.Content.ReadAsStringAsync();
            Assert.True(expected == response.StatusCode, response.StatusCode + " " + body);
            return JToken.Parse(body);
        }

        private static ByteArrayContent FileContent(string text) => new ByteArrayContent(Encoding.UTF8.GetBytes(text));

        /// <summary>
        /// Creates the plan as a client sends it: each section as JSON text, configuration and
        /// Linux-command files; returns its id.
        /// </summary>
        private async Task<string> CreatePlan()
        {
            // The section JSON names config.tar.gz and script.sh, the same file names that the two
            // file parts carry; later tests find these names as zip entries and as files in the
            // loaded plan's folder.
            var form = new MultipartFormDataContent
            {
                { new StringContent("{\"supportMode\":\"tpe\",\"model\":\"AIG-301\"}"), "supportModel" },
                { new StringContent("{\"enable\":false,\"installationVersion\":\"\",\"tpeLocalFileName\":\"\"}"), "tpeInstallation" },
                { new StringContent("{\"enable\":false,\"auto\":false,\"isLocal\":true,\"url\":\"\",\"softwareUpgradeFileName\":\"\"}"), "softwareUpgrade" },
                { new StringContent("{\"enable\":true,\"password\":\"cfg\",\"configurationFileName\":\"config.tar.gz\"}"), "configuration" },
                { new StringContent("{\"enable\":false,\"serviceType\":\"\",\"cloudServiceList\":[{\"serviceType\":\"dlm\",\"post\":" + DlmPost + "}]}"), "cloudService" },
                { new StringContent("{\"enable\":true,\"timeout\":60,\"linuxCommandFileName\":\"script.sh\"}"), "linuxCommand" },
                { new StringContent("{\"disableProvisionService\":false,\"newPassword\":\"\"}"), "security" },
                { new StringContent("{\"planName\":\"" + planName + "\",\"password\":\"" + Password + "\"}"), "planProtection" },
                { FileContent("configuration bytes"), "configurationFile", "config.tar.gz" },
                { FileContent("echo hello\n"), "linuxCommandFile", "script.sh" }
            };
            // Read fails the test on any status but 200; the new id is taken from data.planId.
            return (string)(await Read(await client.PostAsync(Plan, form)))["data"]["planId"];
        }

        private async Task<byte[]> Download(string planId)
        {
            // The download query turns the plan GET into a file reply whose header file name is
            // the plan name plus .zip, not the id.
            HttpResponseMessage response = await client.GetAsync(Plan + "/" + planId + "?download=true");
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal(planName + ".zip", response.Content.Headers.ContentDisposition.FileName);
            return await response.Content.ReadAsByteArrayAsync();
        }

        private async Task<HttpResponseMessage> Load(byte[] package, string password)
        {
            // The package goes in a part named file, under the same name the download gave, with
            // the password as a plain text field; a PUT on the base route loads it.
            var form = new MultipartFormDataContent { { new ByteArrayContent(package), "file", planName + ".zip" }, { new StringContent(password), "password" } };
            return await client.PutAsync(Plan, form);
        }

        [Fact]
        public async Task CreatePlan_StatusDownloadAndList_PackageNeedsThePassword()
        {
            string planId = await CreatePlan();

            JToken status = (await Read(await client.GetAsync(Plan + "/" + planId + "/status")))["data"];
            Assert.Equal(planName, (string)status["planName"]);
            Assert.Equal("true", (string)status["allJobsCompleted"]);
            Assert.Equal("succeed", (string)status["deviceOperationStatusList"]["overallStatus"]);
            // An unknown id answers 404 with a JSON body, which Read still parses.
            await Read(await client.GetAsync(Plan + "/no-such-plan/status"), HttpStatusCode.NotFound);

            using (ZipFile zip = ZipFile.Read(new MemoryStream(await Download(planId))))
            {
                // Extract without a password throwing BadPasswordException shows the entry is
                // encrypted; ExtractWithPassword then returns the original bytes.
                Assert.Throws<BadPasswordException>(() => zip["script.sh"].Extract(new MemoryStream()));
                var script = new MemoryStream();
                zip["script.sh"].ExtractWithPassword(script, Password);
                Assert.Equal("echo hello\n", Encoding.UTF8.GetString(script.ToArray()));
                var plan = new MemoryStream();
                // smartPlan.json is the plan itself inside the package; it carries the same id and
                // the configuration file name.
                zip["smartPlan.json"].ExtractWithPassword(plan, Password);
                JToken smartPlan = JToken.Parse(Encoding.UTF8.GetString(plan.ToArray()));
                Assert.Equal(planId, (string)smartPlan["planId"]);
                Assert.Equal("config.tar.gz", (string)smartPlan["configuration"]["configurationFileName"]);
            }
            await Read(await client.GetAsync(Plan + "/no-such-plan?download=true"), HttpStatusCode.NotFound);

            JToken list = await Read(await client.GetAsync(Plan));
            Assert.Contains(planName, list["data"].ToObject<string[]>());
            // data is the array of plan names, and count must equal its length.
            Assert.Equal(list["data"].Count(), (int)list["count"]);

            // A scan removes the created plans; the list is then empty, not an error.
            await Read(await client.PostAsync("/api/v1/utility/device", FoundationTests.Json("{\"tpeDeviceAccount\":" + ScanningTests.Account + "}")));
            Assert.Equal(0, (int)(await Read(await client.GetAsync(Plan)))["count"]);
        }

        [Fact]
        public async Task LoadPlan_WrongPasswordIs400_LoadedListSelectAndDelete()
        {
            string planId = await CreatePlan();
            byte[] package = await Download(planId);
            string fileName = planName + ".zip";

            // The wrong password is tried first on the same bytes; it gives 400 with the error
            // key, and then the right password succeeds.
            JToken wrong = await Read(await Load(package, "wrong"), HttpStatusCode.BadRequest);
            Assert.Equal("VERIFY_PLAN_PASSWORD_ERROR", (string)wrong["error"]["key"]);

            JToken loaded = await Read(await Load(package, Password));
            Assert.Equal(planId, (string)loaded["data"]["planId"]);
            Assert.Equal("AIG-301", (string)loaded["data"]["supportModel"]["model"]);
            // Plain concatenation, so loadPlanPath is expected to end with a separator; the files
            // are unpacked under plan_ plus the id.
            string jobFolder = Setting.loadPlanPath + "plan_" + planId;
            Assert.Equal("echo hello\n", File.ReadAllText(Path.Combine(jobFolder, "script.sh")));
            Assert.Equal("configuration bytes", File.ReadAllText(Path.Combine(jobFolder, "config.tar.gz")));

            // Single throws when the file name is missing or listed twice, so the list must hold
            // exactly one entry for this package.
            JToken entry = (await Read(await client.GetAsync(Plan + "/loadedPlanList")))["data"].Single(e => (string)e["planFileName"] == fileName);
            DateTime firstUse = (DateTime)entry["latestUsedTime"];
            Assert.True(DateTime.UtcNow - firstUse.ToUniversalTime() < TimeSpan.FromMinutes(1));

            // Cleared, so the check on Setting.PlanContent below only passes if selecting loads
            // the plan back into it.
            Setting.PlanContent = new PlanContent();
            JToken selected = await Read(await client.PostAsync(Plan + "/selectLoadedPlan", FoundationTests.Json("{\"planFileName\":\"" + fileName + "\",\"password\":\"" + Password + "\"}")));
            Assert.Equal(planId, (string)selected["data"]["planId"]);
            Assert.Equal(planId, Setting.PlanContent.data.planId);
            entry = (await Read(await client.GetAsync(Plan + "/loadedPlanList")))["data"].Single(e => (string)e["planFileName"] == fileName);
            // Selecting counts as a use, so latestUsedTime must be strictly later than the time
            // recorded at load.
            Assert.True((DateTime)entry["latestUsedTime"] > firstUse);

            // HttpClient has no DeleteAsync that takes content, so the request with a JSON array
            // of file names is built by hand.
            var delete = new HttpRequestMessage(HttpMethod.Delete, Plan) { Content = FoundationTests.Json("[\"" + fileName + "\"]") };
            await Read(await client.SendAsync(delete));
            JToken after = await Read(await client.GetAsync(Plan + "/loadedPlanList"));
            Assert.DoesNotContain(after["data"], e => (string)e["planFileName"] == fileName);
            // Deleting removes the zip from loadPlanPath, not only its list entry.
            Assert.False(File.Exists(Path.Combine(Setting.loadPlanPath, fileName)));
        }

        [Fact]
        public async Task Overview_IsTheLoadedPlan_ReviewSortsDevices()
        {
            string planId = await CreatePlan();
            JToken loaded = await Read(await Load(await Download(planId), Password));
            JToken overview = await Read(await client.GetAsync(Plan + "/" + planId + "/overview"));
            // The overview of the loaded plan must equal the load reply token for token.
            Assert.True(JToken.DeepEquals(loaded, overview));
            Assert.True(JToken.DeepEquals(JToken.Parse(DlmPost), overview["data"]["cloudService"]["cloudServiceList"][0]["post"]));

            // Each device after the first differs from the plan in one respect: another model, a
            // locked device, or an empty software version.
            Setting.deviceList = new List<DeviceInfo>
            {
                new DeviceInfo { modelName = "AIG-301", ipv6Address = "[fe80::1]:8443", serialNumber = "TAIGB1000001", softwareVersion = "2.2.0" },
                new DeviceInfo { modelName = "GW-200", ipv6Address = "[fe80::2]:8443", serialNumber = "TGWB20000002", softwareVersion = "2.3.0" },
                new DeviceInfo { modelName = "AIG-301", ipv6Address = "[fe80::3]:8443", serialNumber = "TAIGB1000003", softwareVersion = "2.2.0", lockStatus = true },
                new DeviceInfo { modelName = "AIG-301", ipv6Address = "[fe80::4]:8443", serialNumber = "TAIGB1000004", softwareVersion = "" }
            };
            // The review selects devices by ipv6Address, matching the four deviceList entries
            // above.
            string devices = "{\"provisioningDevices\":[\"[fe80::1]:8443\",\"[fe80::2]:8443\",\"[fe80::3]:8443\",\"[fe80::4]:8443\"]}";
            JToken review = (await Read(await client.PutAsync(Plan + "/" + planId, FoundationTests.Json(devices))))["data"];
            // Only the first device passes; Single fails if any other is reported eligible.
            JToken eligible = review["eligibleDevices"].Single();
            Assert.Equal("TAIGB1000001", (string)eligible["serialNumber"]);
            Assert.Equal("2.2.0", (string)eligible["expectedSoftwareVersion"]);
            // Ineligible devices keep the request order and are each joined as serial number plus
            // error key, for example "TAIGB1000003 DEVICE_LOCKED".
            Assert.Equal(new[] { "TGWB20000002 DEVICE_MODEL_NOT_MATCH", "TAIGB1000003 DEVICE_LOCKED", "TAIGB1000004 TPE_NOT_INSTALLED" },
                review["ineligibleDevices"].Select(d => d["serialNumber"] + " " + d["message"]["key"]));

            // A review for an id other than the loaded plan answers 400 with
            // VERIFY_PLAN_FILE_IS_NULL.
            JToken other = await Read(await client.PutAsync(Plan + "/other-plan", FoundationTests.Json(devices)), HttpStatusCode.BadRequest);
            Assert.Equal("VERIFY_PLAN_FILE_IS_NULL", (string)other["error"]["key"]);
        }
    }
}
