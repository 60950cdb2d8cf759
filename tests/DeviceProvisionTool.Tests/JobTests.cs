/*
 * Integration tests that drive the program's job endpoints over HTTP through the fixture's client.
 * Each test first scans so the program knows the devices, then does one of three things: exports a
 * configuration, starts a configuration or Linux command job, or downloads output. Send wraps
 * every request. Scan turns the scan reply into a MAC-to-address lookup. Job builds the multipart
 * form the job endpoints accept. FollowJob polls GetJob until a condition holds. Results are read
 * per device from deviceOperationStatusList by IP address, and the CSV download is checked on its
 * last row per serial number.
 */
using System;
using System.Diagnostics;
using System.Formats.Tar;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using DeviceProvisionToolLibrary;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DeviceProvisionTool.Tests
{
    public class JobTests : IClassFixture<ProgramFactory>
    {
        /// <summary>
        /// Device login used for LED calls made straight to a device, outside the program's HTTP
        /// API.
        /// </summary>
        private static readonly DeviceLogin Admin = new DeviceLogin { acceptEULA = true, name = "admin", password = "admin@123" };
        private readonly HttpClient client;

        /// <summary>
        /// xUnit builds a new instance for every test, so settings are reset before each test, and
        /// before the client that talks to them is created.
        /// </summary>
        public JobTests(ProgramFactory factory)
        {
            factory.ResetSettings();
            client = factory.Client();
        }

        /// <summary>
        /// Returns the status without asserting it, so each caller checks the status it expects,
        /// including 400 answers.
        /// </summary>
        private async Task<(HttpStatusCode, JToken)> Send(HttpMethod method, string path, HttpContent content = null)
        {
            HttpResponseMessage response = await client.SendAsync(new HttpRequestMessage(method, path) { Content = content });
            string body = await response.Content.ReadAsStringAsync();
            // An empty body becomes a null token, so indexing the result of an empty response
            // throws instead of returning a value.
            return (response.StatusCode, body.Length == 0 ? null : JToken.Parse(body));
        }

        /// <summary>Scans as a client does and gives each device's address by MAC.</summary>
        private async Task<Func<string, string>> Scan(string path = "/api/v1/utility/device/tpe", string account = ScanningTests.Account)
        {
            (HttpStatusCode status, JToken scan) = await Send(HttpMethod.Post, path, FoundationTests.Json(account));
            Assert.Equal(HttpStatusCode.OK, status);
            // Accepts both reply shapes: data is the device array itself, or an object whose
            // tpeDevices member holds the array.
            JToken devices = scan["data"] is JArray ? scan["data"] : scan["data"]["tpeDevices"];
            // The lookup uses Single, so a MAC that is missing or appears twice in the scan throws
            // and fails the test.
            return mac => (string)devices.Single(d => (string)d["macAddress"] == mac)["ipv6Address"];
        }

        /// <summary>
        /// The settings JSON goes under settingsField and the file bytes under fileField with
        /// fileName; the settings' file-name member is expected to match fileName.
        /// </summary>
        private static MultipartFormDataContent Job(string[] deviceIpList, string settingsField, string settings, string fileField, string fileName, byte[] file)
        {
            MultipartFormDataContent form = new MultipartFormDataContent();
            // The IP list is built into a JSON array by hand without escaping, so {"a","b"}
            // becomes ["a","b"], and an empty list becomes [""], a single empty entry.
            form.Add(new StringContent("[\"" + string.Join("\",\"", deviceIpList) + "\"]"), "deviceIpList");
            form.Add(new StringContent(settings), settingsField);
            form.Add(new ByteArrayContent(file), fileField, fileName);
            return form;
        }

        private async Task<JToken> GetJob(string planId)
        {
            (HttpStatusCode status, JToken job) = await Send(HttpMethod.Get, "/api/v1/utility/job/" + planId);
            // Any status other than 200 fails the test here, so callers receive only the data
            // member of a successful reply.
            Assert.Equal(HttpStatusCode.OK, status);
            return job["data"];
        }

        /// <summary>Follows the job through GET job/{id} until all its steps are over.</summary>
        private async Task<JToken> FollowJob(string planId, Func<JToken, bool> until = null)
        {
            // The timer starts before the first request, so the 120 s limit covers the whole wait,
            // which is at most about 600 polls at 200 ms.
            Stopwatch stopwatch = Stopwatch.StartNew();
            JToken job = await GetJob(planId);
            // The condition is tested before any delay, so a job that is already finished costs
            // one request; by default only "true" ends the wait, not "canceling".
            while (!(until ?? (j => (string)j["allJobsCompleted"] == "true"))(job))
            {
                // On timeout the assertion message is the last job JSON, which shows which device
                // was still running.
                Assert.True(stopwatch.Elapsed < TimeSpan.FromSeconds(120), job.ToString());
                await Task.Delay(200);
                job = await GetJob(planId);
            }
            return job;
        }

        private static JToken Device(JToken job, string ip)
        {
            // Matches by IP address; Single fails if the job lists the device zero times or more
            // than once.
            return job["deviceOperationStatusList"].Single(d => (string)d["ipAddress"] == ip);
        }

        /// <summary>The configuration a device exported: a tar.gz holding configuration.json.</summary>
        private static JToken ReadConfiguration(byte[] file)
        {
            using (TarReader tar = new TarReader(new GZipStream(new MemoryStream(file), CompressionMode.Decompress)))
            {
                // Only the first tar entry is read, so configuration.json must be the archive's
                // first entry.
                return JToken.Parse(new StreamReader(tar.GetNextEntry().DataStream).ReadToEnd());
            }
        }

        private async Task<byte[]> Export(string serialNumber)
        {
            (HttpStatusCode status, JToken export) = await Send(HttpMethod.Post, "/api/v1/utility/configuration/" + serialNumber, FoundationTests.Json("{}"));
            Assert.Equal(HttpStatusCode.OK, status);
            // The export answer holds a URL, and the same client downloads the file from it, so
            // the URL must be reachable through that client.
            return await client.GetByteArrayAsync((string)export["data"]["url"]);
        }

        [Fact]
        public async Task ExportConfiguration_AnswersTheUrlOfTheDevicesFile_AndUnknownSerialIsAnError()
        {
            // The scan result is discarded; the scan is needed only so the program knows the
            // serial numbers that the export looks up.
            await Scan();
            JToken configuration = ReadConfiguration(await Export("TGWB20000002"));
            Assert.Equal("GW-200", (string)configuration["model"]);
            Assert.Equal("2.3.0", (string)configuration["tpeversion"]);

            (HttpStatusCode status, JToken error) = await Send(HttpMethod.Post, "/api/v1/utility/configuration/NO-SUCH-SERIAL", FoundationTests.Json("{}"));
            Assert.Equal(HttpStatusCode.BadRequest, status);
            Assert.Equal("EXPORT_CONFIGURATION_EXCEPTION", (string)error["error"]["key"]);
        }

        [Fact]
        public async Task ConfigurationJob_ImportsIntoTheSameModel_FailsTheOther_FollowedToTheEnd_WithCsvAndLeds()
        {
            Func<string, string> ip = await Scan();
            string aig = ip("00904E1A2B01"), gw = ip("00904E1A2B02");
            // One file for both: exported from the AIG-301, so the GW-200 reports a diff.
            byte[] file = await Export("TAIGB1000001");
            // The LED is set to the failed pattern first, so the LED state checked at the end can
            // only have come from the job.
            int ledStatus = LedUCO.SetLed(aig, "failed", Admin, "AIG-301");
            Assert.Equal(200, ledStatus);

            (HttpStatusCode status, JToken reply) = await Send(HttpMethod.Post, "/api/v1/utility/configuration", Job(new[] { aig, gw },
                "configuration", "{\"enable\":true,\"password\":\"\",\"configurationFileName\":\"aig.tar.gz\"}", "configurationFile", "aig.tar.gz", file));
            Assert.Equal(HttpStatusCode.OK, status);
            string planId = (string)reply["data"]["planId"];
            // Waits for allJobsCompleted to read "true", with the default 120 s limit.
            JToken job = await FollowJob(planId);

            Assert.Equal(planId, (string)job["planId"]);
            Assert.Equal("succeed", (string)Device(job, aig)["configurationStatus"]);
            Assert.Equal("succeed", (string)Device(job, aig)["overallStatus"]);
            // Only the configuration step is enabled, so the message counts 1 of 1.
            Assert.Equal("[Configuration Import] Step 1 of 1 is completed.", (string)Device(job, aig)["message"]["value"]);
            Assert.Equal("failed", (string)Device(job, gw)["configurationStatus"]);
            Assert.Equal("failed", (string)Device(job, gw)["overallStatus"]);
            Assert.Equal("IMPORT_CONFIGURATION_ERROR", (string)Device(job, gw)["message"]["key"]);

            HttpResponseMessage csv = await client.GetAsync("/api/v1/utility/job/" + planId + "?download=true");
            // Empty entries are dropped so a trailing newline yields no blank row; the CSV can
            // hold more than one row per device, so later checks take the last row.
            string[] rows = (await csv.Content.ReadAsStringAsync()).Split('\n', StringSplitOptions.RemoveEmptyEntries);
            Assert.StartsWith("Model Name,Serial No.", rows[0]);
            // Columns after model, serial and version follow the step order tpe, upgrade,
            // configuration, registration, linux command, security, then overall, and the IP comes
            // last: here only configuration and overall are succeed.
            Assert.StartsWith("AIG-301,TAIGB1000001,2.2.0,none,none,succeed,none,none,none,succeed," + aig, rows.Last(r => r.Contains("TAIGB1000001")));
            Assert.StartsWith("GW-200,TGWB20000002,2.3.0,none,none,failed,none,none,none,failed," + gw, rows.Last(r => r.Contains("TGWB20000002")));
            (status, JToken missing) = await Send(HttpMethod.Get, "/api/v1/utility/job/" + Guid.NewGuid() + "?download=true");
            Assert.Equal(HttpStatusCode.BadRequest, status);
            Assert.Equal("STOP_AUTODEPLOYMENT_UNKNOWN_ERROR", (string)missing["error"]["key"]);

            // Success on an AIG-301: signal LEDs off, programmable LED on.
            JToken leds = JToken.Parse(LedUCO.GetLed(aig, ref ledStatus, Admin))["data"];
            Assert.Equal("on", (string)leds["PROGRAMMABLE1-2"]["mode"]);
            Assert.Equal("off", (string)leds["SIGNAL1-1"]["mode"]);
        }

        [Fact]
        public async Task LinuxCommandJob_StopSkipsTheDeviceNotYetStarted_TheStartedOneFailsAtTheSshCopy()
        {
            // This scan endpoint also takes a platform account; Scan's shape check reads the
            // device list from either reply form.
            Func<string, string> ip = await Scan("/api/v1/utility/device",
                "{\"tpeDeviceAccount\":" + ScanningTests.Account + ",\"platformAccount\":{\"userName\":\"selmeria\",\"password\":\"selmeria\"}}");
            string aig = ip("00904E1A2B01"), gw = ip("00904E1A2B02");
            (HttpStatusCode status, JToken reply) = await Send(HttpMethod.Post, "/api/v1/utility/linux-command", Job(new[] { aig, gw },
                "linuxCommand", "{\"enable\":true,\"timeout\":10,\"linuxCommandFileName\":\"hello.sh\"}", "linuxCommandFile", "hello.sh", Encoding.ASCII.GetBytes("#!/bin/sh\necho hello\n")));
            Assert.Equal(HttpStatusCode.OK, status);
            string planId = (string)reply["data"]["planId"];

            // Devices start 5 s apart: stop once the first runs, while the second is pending.
            await FollowJob(planId, j => (string)Device(j, aig)["linuxCommandStatus"] == "running");
            (status, _) = await Send(HttpMethod.Patch, "/api/v1/utility/job/" + planId);
            Assert.Equal(HttpStatusCode.OK, status);
            JToken job = await GetJob(planId);
            // Right after the stop the job reports "canceling", and the device that had not
            // started is already skipped.
            Assert.Equal("canceling", (string)job["allJobsCompleted"]);
            Assert.Equal("skipped", (string)Device(job, gw)["linuxCommandStatus"]);

            // SSH cannot reach a link-local address here: the copy fails after its retries.
            job = await FollowJob(planId);
            Assert.Equal("failed", (string)Device(job, aig)["linuxCommandStatus"]);
            Assert.Equal("COPY_PACKAGE_TO_DEVICE_ERROR", (string)Device(job, aig)["message"]["key"]);
            Assert.Equal("skipped", (string)Device(job, gw)["linuxCommandStatus"]);
            Assert.Equal("skipped", (string)Device(job, gw)["overallStatus"]);
        }

        [Fact]
        public async Task LinuxCommandOutput_DownloadsAsPlanIdAndSerialNumber_NoOutputIs400()
        {
            // SSH reaches no device here: the output is written as LinuxCommandUCO writes it after a run.
            string planId = Guid.NewGuid().ToString(), folder = Path.Combine(Setting.loadPlanPath, "linuxCommand_" + planId);
            FileController.CreateDirectory(folder);
            // Writes the text file for that plan and serial, which the download below returns
            // under the name planId_serial.txt.
            new ExportCSV(folder, planId, "TAIGB1000001").WriteToTxt("hello from the device");
            HttpResponseMessage response = await client.GetAsync("/api/v1/utility/linux-command/" + planId + "?serialNumber=TAIGB1000001");
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal(planId + "_TAIGB1000001.txt", response.Content.Headers.ContentDisposition.FileName);
            // Trim removes any line ending added around the written text.
            Assert.Equal("hello from the device", (await response.Content.ReadAsStringAsync()).Trim());
            (HttpStatusCode status, JToken error) = await Send(HttpMethod.Get, "/api/v1/utility/linux-command/" + planId + "?serialNumber=TGWB20000002");
            Assert.Equal(HttpStatusCode.BadRequest, status);
            Assert.Equal("EXPORT_LINUX_COMMAND_TXT_ERROR", (string)error["error"]["key"]);
        }

        [Fact]
        public async Task LinuxCommandJob_DeviceWithoutSoftwareVersion_FailsAsBelowTheSupportedVersion()
        {
            // Its account differs from the scan's, so the scan read no software version.
            string locked = (await Scan())("00904E1A2B03");
            (HttpStatusCode status, JToken reply) = await Send(HttpMethod.Post, "/api/v1/utility/linux-command", Job(new[] { locked },
                "linuxCommand", "{\"enable\":true,\"timeout\":10,\"linuxCommandFileName\":\"hello.sh\"}", "linuxCommandFile", "hello.sh", Encoding.ASCII.GetBytes("echo hello\n")));
            Assert.Equal(HttpStatusCode.OK, status);
            // The job is followed to its end, and the locked device's entry is read from the final
            // state.
            JToken device = Device(await FollowJob((string)reply["data"]["planId"]), locked);
            Assert.Equal("failed", (string)device["linuxCommandStatus"]);
            Assert.Equal("failed", (string)device["overallStatus"]);
            Assert.Equal("LINUX_COMMAND_CANNOT_SUPPORT_THIS_TPE_VERSION", (string)device["message"]["key"]);
        }
    }
}
