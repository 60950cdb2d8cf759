/*
 * Integration tests that host the web service in-process through ProgramFactory and call its HTTP
 * routes as a client would. The factory is shared by all tests, and the constructor resets the
 * shared settings and takes a new client before each test. Most tests fetch JSON through a helper
 * that asserts the status code, then compare fields with values from the settings or files. One
 * test builds its own host with a logger that collects messages, to check startup and shutdown
 * logging, the published route list and the error page.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using DeviceProvisionToolLibrary;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DeviceProvisionTool.Tests
{
    /// <summary>
    /// xUnit builds one ProgramFactory for the whole class and a new FoundationTests instance for
    /// each test, so the constructor runs before every test.
    /// </summary>
    public class FoundationTests : IClassFixture<ProgramFactory>
    {
        private readonly ProgramFactory factory;
        private readonly HttpClient client;

        public FoundationTests(ProgramFactory factory)
        {
            this.factory = factory;
            // The settings live in shared static state, so they are reset here to keep one test's
            // writes out of the next test.
            factory.ResetSettings();
            client = factory.Client();
        }

        public static StringContent Json(string json) => new StringContent(json, Encoding.UTF8, "application/json");

        /// <summary>
        /// The response body is the assertion message, so a failed status check shows what the
        /// server replied. A non-JSON body makes the parse throw.
        /// </summary>
        private async Task<JToken> GetJson(string path, HttpStatusCode expected = HttpStatusCode.OK)
        {
            HttpResponseMessage response = await client.GetAsync(path);
            string body = await response.Content.ReadAsStringAsync();
            Assert.True(expected == response.StatusCode, body);
            return JToken.Parse(body);
        }

        [Fact]
        public async Task Start_ServiceLogsStartAndStop_SwaggerListsRoutes_ErrorsGoToErrorPage()
        {
            // A concurrent queue is used because log calls may arrive from threads other than the
            // test's own.
            var messages = new ConcurrentQueue<string>();
            // WithWebHostBuilder creates a separate host that has the extra logger; it is disposed
            // at the end of the test.
            var logged = factory.WithWebHostBuilder(b => b.ConfigureLogging(l => l.AddProvider(new ListLoggerProvider(messages))));
            HttpClient logClient = logged.CreateClient();
            string swagger = await logClient.GetStringAsync("/swagger/v1/swagger.json");
            // Each route is matched with its quotes. For example, "/api/v1/utility/general" must
            // appear as a whole path and is not satisfied by being the start of
            // "/api/v1/utility/general/eula/...".
            foreach (string route in new[] { "/api/v1/utility/general", "/api/v1/utility/device/tpe", "/api/v1/utility/plan/capability", "/api/v1/utility/job/{planId}", "/api/v1/utility/configuration", "/api/v1/utility/linux-command", "/api/v1/utility/tpp-upgrade/message" })
                Assert.Contains("\"" + route + "\"", swagger);
            Assert.Contains(messages, m => m.Contains("ServiceA is starting."));
            // The named client and its base address come from the service's own registration; the
            // test checks only that the address is configured.
            HttpClient named = logged.Services.GetRequiredService<IHttpClientFactory>().CreateClient("AspDotNetWebServer");
            Assert.Equal("https://localhost:5001/", named.BaseAddress.ToString());

            // No plan is loaded, so the review route fails outside its own error handling.
            Setting.PlanContent = new PlanContent();
            HttpResponseMessage error = await logClient.PutAsync("/api/v1/utility/plan/nothing-loaded", Json("{\"provisioningDevices\":[]}"));
            string page = await error.Content.ReadAsStringAsync();
            Assert.Equal(HttpStatusCode.InternalServerError, error.StatusCode);
            // The request ID marks the HTML error page rather than a JSON error body.
            Assert.Matches("Request ID:</strong> <code>[^<]+</code>", page);

            // Disposing stops the host, which logs the stopping message, so the assertion after it
            // must stay after Dispose.
            logged.Dispose();
            Assert.Contains(messages, m => m.Contains("ServiceA is stopping."));
        }

        [Fact]
        public async Task General_ListsThisHostsInterfaces()
        {
            JToken general = await GetJson("/api/v1/utility/general");
            // Assumes the test machine has a loopback interface named "lo" whose first IPv4
            // address is 127.0.0.1.
            Assert.Contains(general["data"], i => (string)i["name"] == "lo" && i["ipv4Address"].ToObject<string[]>()[0] == "127.0.0.1");
        }

        [Fact]
        public async Task Eula_GivesEachTypesText_AndUnknownTypeIsAnError()
        {
            // The route must return each EULA file's text verbatim, read from the same paths the
            // settings hold.
            Assert.Equal(File.ReadAllText(Setting.TPEEULApath), (string)(await GetJson("/api/v1/utility/general/eula/tpe"))["data"]);
            Assert.Equal(File.ReadAllText(Setting.TPPEULApath), (string)(await GetJson("/api/v1/utility/general/eula/tpp"))["data"]);
            JToken unknown = await GetJson("/api/v1/utility/general/eula/other", HttpStatusCode.BadRequest);
            Assert.Equal("GET_EULA_UNKNOWN_ERROR", (string)unknown["error"]["key"]);
        }

        [Fact]
        public async Task TpeSupport_GivesTheModelsVersions_AndUnknownModelIs400()
        {
            JToken versions = await GetJson("/api/v1/utility/general/tpeSupport/AIG-301");
            // Assert.Equal compares the arrays element by element, so the versions must come back
            // in this order.
            Assert.Equal(new[] { "2.2.0", "2.3.0" }, versions["data"].ToObject<string[]>());
            JToken unknown = await GetJson("/api/v1/utility/general/tpeSupport/NO-SUCH-MODEL", HttpStatusCode.BadRequest);
            Assert.Equal("GET_MODEL_TPE_SUPPORT_VERSION_UNKNOWN_ERROR", (string)unknown["error"]["key"]);
        }

        [Fact]
        public async Task Capability_GivesModelsAndModesFromTheSettings()
        {
            JToken capability = await GetJson("/api/v1/utility/plan/capability");
            // Compares compact JSON text, so both the order of the entries and the order of
            // properties in each entry must match.
            Assert.Equal("[{\"supportMode\":\"tpe\",\"model\":\"AIG-301\"},{\"supportMode\":\"platform\",\"model\":\"GW-200\"}]",
                capability["data"].ToString(Newtonsoft.Json.Formatting.None));
        }

        [Fact]
        public async Task Firewall_AnswersTrue()
        {
            // The body is a bare JSON boolean rather than an object with a data field.
            Assert.True((bool)await GetJson("/api/v1/utility/device/firewall"));
        }

        [Fact]
        public async Task UpgradeSettings_AreStoredInTheSettingsFile_AndStateAnswers()
        {
            HttpResponseMessage autoCheck = await client.PostAsync("/api/v1/utility/tpp-upgrade/autoCheckSetting", Json("{\"enable\":false}"));
            Assert.Equal(HttpStatusCode.OK, autoCheck.StatusCode);
            HttpResponseMessage close = await client.PostAsync("/api/v1/utility/tpp-upgrade/closeStatusSetting", Json("{\"messageType\":\"new-version\",\"closeStatus\":true}"));
            Assert.Equal(HttpStatusCode.OK, close.StatusCode);

            // Reads the file directly to prove that the two settings were written to disk and not
            // only kept in memory.
            JToken settings = JToken.Parse(File.ReadAllText(ProgramFactory.SettingsPath));
            Assert.False((bool)settings["data"]["autoCheckSetting"]);
            Assert.True((bool)settings["data"]["closeStatus"]);

            JToken state = await GetJson("/api/v1/utility/tpp-upgrade/state");
            Assert.Equal("normal", (string)state["data"]["action"]);
        }

        /// <summary>
        /// Every logger it creates, whatever its category, writes to the same queue. All levels are
        /// enabled and scopes are ignored.
        /// </summary>
        private sealed class ListLoggerProvider : ILoggerProvider
        {
            private readonly ConcurrentQueue<string> messages;
            public ListLoggerProvider(ConcurrentQueue<string> messages) { this.messages = messages; }
            public ILogger CreateLogger(string categoryName) => new ListLogger(messages);
            public void Dispose() { }

            private sealed class ListLogger : ILogger
            {
                private readonly ConcurrentQueue<string> messages;
                public ListLogger(ConcurrentQueue<string> messages) { this.messages = messages; }
                public IDisposable BeginScope<TState>(TState state) => null;
                public bool IsEnabled(LogLevel logLevel) => true;
                /// <summary>
                /// The formatter renders the final message text, which is what the tests search
                /// for.
                /// </summary>
                public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter) => messages.Enqueue(formatter(state, exception));
            }
        }
    }
}
