/*
 * Integration tests that build a plan through the HTTP API, download it, load it back with its
 * password and apply it to scanned devices. They then check the per-device step statuses, the CSV,
 * the cloud enrolments and the devices' own state. ApplyPlan does the whole path: scan, map MACs
 * to IPs through the program's static device list, create, download, load, apply and poll. It
 * records each touched device's software version in versions. Dispose uses that record to restore
 * password, version and provisioning schedule, and to clear the static plan state, so tests can
 * share the devices. Execute and the device helper classes talk to devices and cloud services
 * directly.
 */
using System;
using System.Collections.Generic;
using System.Formats.Tar;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DeviceProvisionToolLibrary;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DeviceProvisionTool.Tests
{
    /// <summary>
    /// A loaded plan applied to scanned devices, against the device, DLM and IoT Hub
    /// stand-ins. The devices' changes (password, software version, provisioning schedule) are
    /// put back after each test.
    /// </summary>
    public class PlanApplyTests : IClassFixture<ProgramFactory>, IDisposable
    {
        /// <summary>
        /// Base path for create (POST), download (GET ?download=true), load (PUT) and apply (PUT
        /// ?apply=true) of plans.
        /// </summary>
        private const string Plan = "/api/v1/utility/plan";
        /// <summary>
        /// Protects the plan on creation and must be sent again when the downloaded package is
        /// loaded.
        /// </summary>
        private const string PlanPassword = "Apply#Plan1";
        /// <summary>
        /// The hub's host, key name and key are combined into connection strings for the plan and
        /// are also used directly with DeviceApi to query the hub.
        /// </summary>
        private const string Hub = "provision-hub.azure-devices.net";
        private const string HubKeyName = "iothubowner";
        private const string HubKey = "c3RhbmQtaW4gaHViIGtleSBmb3IgdGhlIHRlc3RzIQ==";
        /// <summary>
        /// Project id under which the tests look up DLM devices; the first test expects enrolment
        /// with project name "Factory A" to appear here.
        /// </summary>
        private const string FactoryA = "6c1f0a52-0001";
        private static readonly DlmLogin DlmAccount = new DlmLogin { email = "provisioner@example.com", password = "Dlm@2026" };
        private static readonly DeviceLogin Admin = new DeviceLogin { name = "admin", password = "admin@123", acceptEULA = true };
        /// <summary>
        /// The password the security sections set; Dispose logs in with it to change the password
        /// back.
        /// </summary>
        private static readonly DeviceLogin NewAdmin = new DeviceLogin { name = "admin", password = "Line7#admin", acceptEULA = true };
        private readonly HttpClient client;
        /// <summary>
        /// A fresh temporary folder per test instance for package, configuration and certificate
        /// files, removed in Dispose.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "plan-apply-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Maps device IP to the software version seen at scan time, filled only for devices
        /// reporting a version; Dispose restores these.
        /// </summary>
        private readonly Dictionary<string, string> versions = new Dictionary<string, string>();

        public PlanApplyTests(ProgramFactory factory)
        {
            factory.ResetSettings();
            client = factory.Client();
            Directory.CreateDirectory(folder);
        }

        /// <summary>
        /// Puts the devices back as the devices file has them.
        /// </summary>
        public void Dispose()
        {
            // Devices without a recorded version are not in the map and are left as the test left
            // them.
            foreach (KeyValuePair<string, string> device in versions)
            {
                string token = string.Empty;
                // The password is restored first, because every later call in this loop logs in
                // with Admin; if the new password is refused, it was never changed.
                if (LoginDevice.GetLogin(NewAdmin, device.Key, "/api/v1/auth", ref token) == 200)
                    Execute(new DeviceApi(NewAdmin, device.Key), "PUT", "/api/v1/users/me/password", "{\"oldPassword\":\"Line7#admin\",\"newPassword\":\"admin@123\"}");
                string version = string.Empty, firmware = string.Empty;
                int statusCode = 0;
                // Reads the current version with Admin; statusCode and firmware are filled by ref
                // and not used.
                SoftwareUpgradeUCO.GetCurrentFirmwareVersion(device.Key, ref statusCode, ref version, ref firmware, Admin);
                if (version != device.Value)
                {
                    // Writes the package file into the folder again before the folder is deleted
                    // below, then waits up to 30000 for the device to answer after the upgrade.
                    Assert.Equal(200, SoftwareUpgradeUCO.UpgradeSoftware(Admin, device.Key, Package(device.Value)));
                    Assert.Equal(200, SoftwareUpgradeUCO.GetWelcome(device.Key, Admin, 30000));
                }
                string response = string.Empty;
                // Re-enables the provisioning configuration that a security section with
                // disableProvisionService may have turned off.
                TpeInstallUCO.EnableProvisioningConfiguration(device.Key, ref response, true, Admin);
            }
            Directory.Delete(folder, true);
            // Setting holds the loaded plan in static members, so they are replaced here to keep a
            // plan from one test leaking into the next.
            Setting.PlanContent = new PlanContent();
            Setting.PlanUCO = new PlanUCO();
        }

        private static (int, JToken) Execute(DeviceApi api, string method, string path, string payload = "")
        {
            int statusCode = 0;
            string content = string.Empty;
            api.Execute(new DeviceTask { method = method, path = path, payload = payload }, ref statusCode, ref content);
            // An empty response gives a null token, so callers that only check the status can
            // ignore it.
            return (statusCode, content.Length == 0 ? null : JToken.Parse(content));
        }

        private static async Task<JToken> Read(HttpResponseMessage response)
        {
            string body = await response.Content.ReadAsStringAsync();
            // The failure message carries the status and body, so a rejected request shows the
            // server's error text.
            Assert.True(response.StatusCode == HttpStatusCode.OK, response.StatusCode + " " + body);
            return JToken.Parse(body);
        }

        private string File(string name, byte[] content)
        {
            // Files with the same name overwrite each other in the folder; the returned full path
            // is what the form and the upgrade read from.
            string path = Path.Combine(folder, name);
            System.IO.File.WriteAllBytes(path, content);
            return path;
        }

        /// <summary>
        /// A software package as the device stand-in reads it: JSON naming the version.
        /// </summary>
        private string Package(string version) => File("tpe-" + version + ".json", Encoding.UTF8.GetBytes("{\"package\":\"TPE\",\"version\":\"" + version + "\"}"));

        /// <summary>
        /// An exported configuration (tar.gz holding configuration.json) for a model and version.
        /// </summary>
        private static byte[] ConfigurationFile(string model, string version)
        {
            // The GZipStream is created with leaveOpen true so buffer stays readable after it is
            // disposed.
            var buffer = new MemoryStream();
            using (var gzip = new GZipStream(buffer, CompressionLevel.Fastest, true))
            using (var tar = new TarWriter(gzip))
            {
                string json = "{\"model\":\"" + model + "\",\"tpeversion\":\"" + version + "\",\"settings\":{\"hostname\":\"line-7\"}}";
                // The nested usings dispose the TarWriter first, which writes the end of the
                // archive, then the GZipStream, which flushes the gzip trailer; only then does
                // ToArray hold a complete file.
                tar.WriteEntry(new PaxTarEntry(TarEntryType.RegularFile, "configuration.json") { DataStream = new MemoryStream(Encoding.UTF8.GetBytes(json)) });
            }
            return buffer.ToArray();
        }

        /// <summary>
        /// Scans (device account admin), creates the plan from its sections and files, downloads
        /// and loads it, applies it to the devices (by MAC) and follows the job to its end.
        /// </summary>
        private async Task<(string, JToken)> ApplyPlan(Dictionary<string, string> sections, Dictionary<string, string> files, params string[] macs)
        {
            // Scans with the test account so that Setting.deviceList is filled before MACs are
            // mapped.
            await Read(await client.PostAsync("/api/v1/utility/device/tpe", FoundationTests.Json(ScanningTests.Account)));
            // Reads the program's static device list directly; Single fails if a MAC is missing or
            // listed twice.
            string[] devices = macs.Select(mac => Setting.deviceList.Single(d => d.macAddress == mac).ipv6Address).ToArray();
            // Devices with an empty version, such as one whose account differs from the scan's,
            // are not recorded.
            foreach (string device in devices.Where(d => Setting.deviceList.Single(i => i.ipv6Address == d).softwareVersion != ""))
                versions[device] = Setting.deviceList.Single(i => i.ipv6Address == device).softwareVersion;

            // Eight hex characters of a new GUID keep plan names from colliding between tests.
            string planName = "apply-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var form = new MultipartFormDataContent
            {
                { new StringContent("{\"supportMode\":\"tpe\",\"model\":\"AIG-301\"}"), "supportModel" },
                { new StringContent("{\"planName\":\"" + planName + "\",\"password\":\"" + PlanPassword + "\"}"), "planProtection" }
            };
            // All six sections are always sent; a missing one defaults to {"enable":false}, and
            // security defaults to changing nothing with an empty new password.
            foreach (string section in new[] { "tpeInstallation", "softwareUpgrade", "configuration", "cloudService", "linuxCommand", "security" })
                form.Add(new StringContent(sections.GetValueOrDefault(section, section == "security" ? "{\"disableProvisionService\":false,\"newPassword\":\"\"}" : "{\"enable\":false}")), section);
            foreach (KeyValuePair<string, string> file in files)
                form.Add(new ByteArrayContent(System.IO.File.ReadAllBytes(file.Value)), file.Key, Path.GetFileName(file.Value));
            string planId = (string)(await Read(await client.PostAsync(Plan, form)))["data"]["planId"];
            // The downloaded zip is loaded back with the plan password, so the apply below runs
            // against the loaded plan, not the one just created.
            byte[] package = await (await client.GetAsync(Plan + "/" + planId + "?download=true")).Content.ReadAsByteArrayAsync();
            var load = new MultipartFormDataContent { { new ByteArrayContent(package), "file", planName + ".zip" }, { new StringContent(PlanPassword), "password" } };
            await Read(await client.PutAsync(Plan, load));

            string apply = "{\"tpeDeviceAccount\":" + ScanningTests.Account + ",\"platformAccount\":{\"userName\":\"selmeria\",\"password\":\"selmeria\"},\"provisioningDevices\":[\"" + string.Join("\",\"", devices) + "\"]}";
            // The apply reply must parse to the plain JSON number 200.
            Assert.Equal(200, (int)await Read(await client.PutAsync(Plan + "/" + planId + "?apply=true", FoundationTests.Json(apply))));
            JToken job = null;
            // Polls every 2 s for up to 4 minutes; the body runs at least once, so job is never
            // null at the assertion, and a timeout fails there with the last state.
            for (DateTime end = DateTime.UtcNow.AddMinutes(4); DateTime.UtcNow < end; Thread.Sleep(2000))
            {
                job = (await Read(await client.GetAsync("/api/v1/utility/job/" + planId)))["data"];
                if ((string)job["allJobsCompleted"] == "true")
                    break;
            }
            Assert.Equal("true", (string)job["allJobsCompleted"]);
            return (planId, job);
        }

        /// <summary>
        /// Matches by serial number, not by IP as in the job tests.
        /// </summary>
        private static JToken Device(JToken job, string serialNumber) => job["deviceOperationStatusList"].Single(d => (string)d["serialNumber"] == serialNumber);

        /// <summary>
        /// Joins the statuses in the CSV column order, for example
        /// "none,succeed,failed,skipped,none,skipped,failed" for tpe, upgrade, configuration,
        /// registration, linux command, security and overall.
        /// </summary>
        private static string Steps(JToken device) => string.Join(",", new[] { "tpeInstallationStatus", "softwareUpgradeStatus", "configurationStatus", "registrationStatus", "linuxCommandStatus", "securityStatus", "overallStatus" }.Select(s => (string)device[s]));

        [Fact]
        public async Task ApplyPlan_UpgradesConfiguresRegistersAndSecures_ReportsStepsCsvAndLeds()
        {
            using (ECDsa key = ECDsa.Create())
            {
                // The certificate's subject carries the first device's serial, and the same
                // self-signed certificate is used both as the device certificate and as the root
                // CA file.
                var request = new CertificateRequest("CN=TAIGB1000001", key, HashAlgorithmName.SHA256);
                X509Certificate2 certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddYears(1));
                var files = new Dictionary<string, string>
                {
                    ["softwareUpgradeFile"] = Package("2.4.0"),
                    ["configurationFile"] = File("line7.tar.gz", ConfigurationFile("AIG-301", "2.4.0")),
                    ["cloudCaCertFile"] = File("device-certificate.pem.crt", Encoding.ASCII.GetBytes(certificate.ExportCertificatePem())),
                    ["cloudCaPkFile"] = File("device-private.pem.key", Encoding.ASCII.GetBytes(key.ExportPkcs8PrivateKeyPem())),
                    ["cloudrootCaCertFile"] = File("AmazonRootCA1.pem", Encoding.ASCII.GetBytes(certificate.ExportCertificatePem()))
                };
                string hub = "HostName=" + Hub + ";SharedAccessKeyName=" + HubKeyName + ";SharedAccessKey=" + HubKey;
                var sections = new Dictionary<string, string>
                {
                    ["softwareUpgrade"] = "{\"enable\":true,\"auto\":false,\"isLocal\":true,\"url\":\"\",\"softwareUpgradeFileName\":\"tpe-2.4.0.json\"}",
                    ["configuration"] = "{\"enable\":true,\"password\":\"\",\"configurationFileName\":\"line7.tar.gz\"}",
                    ["cloudService"] = "{\"enable\":true,\"serviceType\":\"\",\"cloudServiceList\":["
                        + "{\"serviceType\":\"dlm\",\"post\":{\"email\":\"provisioner@example.com\",\"password\":\"Dlm@2026\",\"enableAutoConnect\":true,\"reconnectInterval\":60,\"projectName\":\"Factory A\"}},"
                        + "{\"serviceType\":\"azureIotHub\",\"post\":{\"connectionString\":\"" + hub + "\",\"authenticationType\":\"1\"}},"
                        + "{\"serviceType\":\"aws\",\"post\":{\"enable\":true,\"endpoint\":\"example-ats.iot.eu-west-1.amazonaws.com\"}}]}",
                    ["security"] = "{\"disableProvisionService\":true,\"newPassword\":\"Line7#admin\"}"
                };
                // Remembers the log length before the apply, so LogSince below reads only lines
                // from this run.
                long logStart = UpdateTests.LogLength();
                (string planId, JToken job) = await ApplyPlan(sections, files, "00904E1A2B01", "00904E1A2B02");

                // The configuration file is the AIG-301's: the GW-200 fails it and skips the rest.
                JToken first = Device(job, "TAIGB1000001"), second = Device(job, "TGWB20000002");
                Assert.Equal("none,succeed,succeed,succeed,none,succeed,succeed", Steps(first));
                // Four steps are enabled (upgrade, configuration, cloud, security), and all four
                // completed.
                Assert.Equal(4, (int)first["completedStep"]);
                Assert.Equal("[Security] Step 4 of 4 is completed.", (string)first["message"]["value"]);
                Assert.Equal("2.4.0", (string)first["softwareVersion"]);
                Assert.Equal("none,succeed,failed,skipped,none,skipped,failed", Steps(second));
                // Only the upgrade completed before configuration failed, so the version still
                // reads 2.4.0 on the next check.
                Assert.Equal(1, (int)second["completedStep"]);
                Assert.Equal("IMPORT_CONFIGURATION_ERROR", (string)second["message"]["key"]);
                Assert.Equal("2.4.0", (string)second["softwareVersion"]);

                string[] csv = (await (await client.GetAsync("/api/v1/utility/job/" + planId + "?download=true")).Content.ReadAsStringAsync()).Trim().Split('\n');
                Assert.StartsWith("Model Name,Serial No.", csv[0]);
                Assert.StartsWith("AIG-301,TAIGB1000001,2.4.0,none,succeed,succeed,succeed,none,succeed,succeed,", csv.Last(l => l.Contains("TAIGB1000001")));
                Assert.StartsWith("GW-200,TGWB20000002,2.4.0,none,succeed,failed,skipped,none,skipped,failed,", csv.Last(l => l.Contains("TGWB20000002")));
                // The CSV also keeps an earlier snapshot row, with the old version and steps still
                // running or pending, which is why the final rows are taken with Last.
                Assert.Contains(csv, l => l.StartsWith("AIG-301,TAIGB1000001,2.2.0,none,running,pending,pending,none,pending,running,"));

                // The cloud services' and the device's own view, through the program's clients.
                (int status, JToken enrolled) = Execute(new DeviceApi("prod", DlmAccount), "GET", "/api/v1/projects/" + FactoryA + "/devices");
                Assert.Equal(200, status);
                Assert.Contains(enrolled["data"], d => (string)d["mac"] == "00904E1A2B01");
                Assert.DoesNotContain(enrolled["data"], d => (string)d["mac"] == "00904E1A2B02");
                // The DLM answers the enrolment with 201, after which the settings reach the device.
                Assert.Contains("UpdateDLMconfiguration = 200", UpdateTests.LogSince(logStart));
                // The hub registration uses the serial plus "_Dev" as device id; the skipped
                // second device has none, hence 404.
                Assert.Equal(200, Execute(new DeviceApi(Hub, HubKeyName, HubKey), "GET", "/devices/TAIGB1000001_Dev?api-version=2018-06-30").Item1);
                Assert.Equal(404, Execute(new DeviceApi(Hub, HubKeyName, HubKey), "GET", "/devices/TGWB20000002_Dev?api-version=2018-06-30").Item1);

                string ip = (string)first["ipAddress"], token = string.Empty;
                // After the security step the old password gets 401 and only the new one logs in.
                Assert.Equal(401, LoginDevice.GetLogin(Admin, ip, "/api/v1/auth", ref token));
                Assert.Equal(200, LoginDevice.GetLogin(NewAdmin, ip, "/api/v1/auth", ref token));
                int ledStatus = 0;
                Assert.Equal("on", (string)JToken.Parse(LedUCO.GetLed(ip, ref ledStatus, NewAdmin))["data"]["PROGRAMMABLE1-2"]["mode"]);
                // disableProvisionService true leaves the provisioning schedule disabled; Dispose
                // turns it back on.
                Assert.False(TpeInstallUCO.GetProvisioningConfiguration(ip, ref status, NewAdmin).schedule.enable);
                Assert.True((bool)Execute(new DeviceApi(NewAdmin, ip), "GET", "/api/v1/device/time").Item2["data"]["ntp"]["enable"]);
            }
        }

        [Fact]
        public async Task ApplyPlan_AFailedStepSkipsTheLaterOnes_TpeCopy_DlmConflict_IotEdgeRolledBack()
        {
            // The first device is already enrolled in another DLM project; the second's IoT Edge id
            // is taken in the hub by a plain device.
            Assert.Equal(201, Execute(new DeviceApi("prod", DlmAccount), "POST", "/api/v1/projects/" + FactoryA + "/enroll?mode=text",
                "{\"mac\":\"00904E1A2B01\",\"modelName\":\"AIG-301\",\"serialNumber\":\"TAIGB1000001\"}").Item1);
            // Creates a non-edge hub device whose id equals the second device's serial, so the
            // edge registration for that id fails.
            Execute(new DeviceApi(Hub, HubKeyName, HubKey), "PUT", "/devices/TGWB20000002?api-version=2018-06-30", "{\"deviceId\":\"TGWB20000002\",\"capabilities\":{\"iotEdge\":false}}");
            string connectionString = "HostName=" + Hub + ";SharedAccessKeyName=" + HubKeyName + ";SharedAccessKey=" + HubKey;
            var sections = new Dictionary<string, string>
            {
                ["tpeInstallation"] = "{\"enable\":true,\"installationVersion\":\"2.4.0\",\"tpeLocalFileName\":\"tpe-2.4.0.tar.gz\"}",
                ["cloudService"] = "{\"enable\":true,\"serviceType\":\"\",\"cloudServiceList\":["
                    + "{\"serviceType\":\"azureIotEdge\",\"post\":{\"connectionString\":\"" + connectionString + "\"}},"
                    + "{\"serviceType\":\"dlm\",\"post\":{\"email\":\"provisioner@example.com\",\"password\":\"Dlm@2026\",\"enableAutoConnect\":true,\"reconnectInterval\":60,\"projectName\":\"Factory B\"}}]}",
                ["security"] = "{\"disableProvisionService\":false,\"newPassword\":\"Line7#admin\"}"
            };
            // Only four bytes; the test expects the third device to fail at the copy, so the
            // contents are never installed.
            var files = new Dictionary<string, string> { ["tpeLocalFile"] = File("tpe-2.4.0.tar.gz", new byte[] { 0x1f, 0x8b, 8, 0 }) };
            // The third device's account differs from the scan's: no software version, so TPE is
            // installed on it alone; SSH cannot reach its link-local address here.
            (_, JToken job) = await ApplyPlan(sections, files, "00904E1A2B01", "00904E1A2B02", "00904E1A2B03");

            JToken first = Device(job, "TAIGB1000001"), second = Device(job, "TGWB20000002"), third = Device(job, "TAIGB1000003");
            // TPE is "none" because this device has a version; registration fails on the DLM
            // conflict and skips security.
            Assert.Equal("none,none,none,failed,none,skipped,failed", Steps(first));
            Assert.Equal("DLM_SERVER_ERROR", (string)first["message"]["key"]);
            Assert.Equal("[Cloud Enrollment] Selmeria DLM Service: The device is already registered with another project.", (string)first["message"]["value"]);
            Assert.Equal("none,none,none,failed,none,skipped,failed", Steps(second));
            Assert.Equal("AZURE_IOT_EDGE_DEVICE_SYMMETRICKEY_ERROR", (string)second["message"]["key"]);
            // TPE installation fails on the device without a version, and registration and
            // security are then skipped.
            Assert.Equal("failed,none,none,skipped,none,skipped,failed", Steps(third));
            Assert.Equal("COPY_PACKAGE_TO_DEVICE_ERROR", (string)third["message"]["key"]);
            Assert.Equal("[TPE Installation] : Can't upload the TPE package to the target device.", (string)third["message"]["value"]);

            // The edge registration of the first device stays; the second's is deleted again.
            Assert.True((bool)Execute(new DeviceApi(Hub, HubKeyName, HubKey), "GET", "/devices/TAIGB1000001?api-version=2018-06-30").Item2["capabilities"]["iotEdge"]);
            int deleted = 0;
            // Polls up to 20 times at 250 ms, about 5 s, for the second device's hub entry to
            // disappear, since the rollback may finish after the job reports done.
            for (int i = 0; i < 20 && deleted != 404; i++, Thread.Sleep(250))
                deleted = Execute(new DeviceApi(Hub, HubKeyName, HubKey), "GET", "/devices/TGWB20000002?api-version=2018-06-30").Item1;
            Assert.Equal(404, deleted);
            string token = string.Empty;
            // Security was skipped, so the first device still accepts the original password.
            Assert.Equal(200, LoginDevice.GetLogin(Admin, (string)first["ipAddress"], "/api/v1/auth", ref token));
        }

        [Fact]
        public async Task ApplyPlan_DlmEntryWithoutProjectName_FailsBeforeTheDevice()
        {
            var sections = new Dictionary<string, string>
            {
                ["cloudService"] = "{\"enable\":true,\"serviceType\":\"\",\"cloudServiceList\":["
                    + "{\"serviceType\":\"dlm\",\"post\":{\"email\":\"provisioner@example.com\",\"password\":\"Dlm@2026\",\"enableAutoConnect\":true,\"reconnectInterval\":60}}]}"
            };
            (_, JToken job) = await ApplyPlan(sections, new Dictionary<string, string>(), "00904E1A2B01");

            JToken device = Device(job, "TAIGB1000001");
            // The default security section has nothing to do, so it reports "none" rather than
            // "skipped" after registration fails.
            Assert.Equal("none,none,none,failed,none,none,failed", Steps(device));
            Assert.Equal("DLM_PROJECTID_NULL", (string)device["message"]["key"]);
        }
    }
}
