/*
 * Checks device scanning and the device list through the HTTP routes, using a scan account that
 * finds three devices. The Send helper takes any method, puts the JSON body on the request and
 * returns the status together with the parsed body. A reply with no content gives a null body, so
 * DELETE and other empty replies do not throw. Scans fill the static Setting.deviceList, which the
 * add and delete routes then change, so the add/delete test scans first.
 */
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using DeviceProvisionToolLibrary;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DeviceProvisionTool.Tests
{
    public class ScanningTests : IClassFixture<ProgramFactory>
    {
        /// <summary>
        /// Public so PlanPackageTests can run a scan with the same account; the timeout travels in
        /// the request body.
        /// </summary>
        public const string Account = "{\"userName\":\"admin\",\"password\":\"admin@123\",\"timeout\":5}";
        private readonly HttpClient client;

        public ScanningTests(ProgramFactory factory)
        {
            factory.ResetSettings();
            client = factory.Client();
        }

        private async Task<(HttpStatusCode, JToken)> Send(HttpMethod method, string path, string json)
        {
            HttpResponseMessage response = await client.SendAsync(new HttpRequestMessage(method, path) { Content = FoundationTests.Json(json) });
            string body = await response.Content.ReadAsStringAsync();
            // An empty body gives null instead of a JToken.Parse exception.
            return (response.StatusCode, body.Length == 0 ? null : JToken.Parse(body));
        }

        [Fact]
        public async Task ScanTpe_GivesEveryListedDevice_WithVersions_AndLocksTheOneWhoseAccountDiffers()
        {
            (HttpStatusCode status, JToken scan) = await Send(HttpMethod.Post, "/api/v1/utility/device/tpe", Account);
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Equal(3, (int)scan["count"]);
            JToken first = scan["data"].Single(d => (string)d["macAddress"] == "00904E1A2B01");
            Assert.Equal("AIG-301", (string)first["modelName"]);
            Assert.Equal("TAIGB1000001", (string)first["serialNumber"]);
            Assert.Equal("198.51.100.11:8443", (string)first["ipv4Address"]);
            // Lower-cased before comparing, so the case of the hex digits in the address does not
            // matter.
            Assert.Equal("[fe80::290:4eff:fe1a:2b01]:8443", ((string)first["ipv6Address"]).ToLowerInvariant());
            Assert.Equal("2.2.0", (string)first["softwareVersion"]);
            Assert.Equal("1.2.0", (string)first["firmwareVersion"]);
            Assert.False((bool)first["lockStatus"]);
            // The device whose account differs is reported locked, and its software version comes
            // back empty.
            JToken locked = scan["data"].Single(d => (string)d["macAddress"] == "00904E1A2B03");
            Assert.True((bool)locked["lockStatus"]);
            Assert.Equal("", (string)locked["softwareVersion"]);
        }

        [Fact]
        public async Task ScanWithPlatforms_GivesTheDevices_AndThisHostsPlatformNeighbours()
        {
            // The log length is taken first, so only the lines written during this scan are
            // searched.
            long logStart = UpdateTests.LogLength();
            (HttpStatusCode status, JToken scan) = await Send(HttpMethod.Post, "/api/v1/utility/device",
                "{\"tpeDeviceAccount\":" + Account + ",\"platformAccount\":{\"userName\":\"selmeria\",\"password\":\"selmeria\"}}");
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Equal(3, scan["data"]["tpeDevices"].Count());
            // No neighbour of this machine carries a platform's MAC prefix: ndp lists none.
            Assert.Empty(scan["data"]["platformDevices"]);
            // The platform scan read ndp's neighbour list (it logs their count only then).
            Assert.Contains("Count=", UpdateTests.LogSince(logStart));
            // The static list holds only the three TPE devices; no platform devices were found.
            Assert.Equal(3, Setting.deviceList.Count);
        }

        [Fact]
        public async Task AddDevice_RescansForTheMac_AndUnknownMacIs404_DeleteRemovesExactlyIt()
        {
            // A scan fills the device list before the MAC lookups.
            await Send(HttpMethod.Post, "/api/v1/utility/device/tpe", Account);
            (HttpStatusCode status, JToken device) = await Send(HttpMethod.Put, "/api/v1/utility/device", "{\"macAddress\":\"00904E1A2B02\"}");
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Equal("TGWB20000002", (string)device["serialNumber"]);
            (status, device) = await Send(HttpMethod.Put, "/api/v1/utility/device", "{\"macAddress\":\"00904E000000\"}");
            // A MAC that the rescan does not find gives 404 with ADD_DEVICE_IS_NULL.
            Assert.Equal(HttpStatusCode.NotFound, status);
            Assert.Equal("ADD_DEVICE_IS_NULL", (string)device["error"]["key"]);

            (status, _) = await Send(HttpMethod.Delete, "/api/v1/utility/device", "{\"macAddress\":\"00904E1A2B02\"}");
            Assert.Equal(HttpStatusCode.OK, status);
            // Sorted before comparing, because only membership matters: exactly the other two
            // devices remain.
            Assert.Equal(new[] { "00904E1A2B01", "00904E1A2B03" }, Setting.deviceList.Select(d => d.macAddress).OrderBy(m => m));
        }
    }
}
