/*
 * Drives the tpp-upgrade and model-list routes against a repository that answers from the JSON
 * file named by STUB_UPDATE_FILE. Results are read back from the settings JSON that the program
 * writes to disk. The constructor keeps the repository file's text and the static model list, and
 * Dispose writes both back, resets the upgrade state and restores the shipped settings, so a test
 * may rewrite either file freely. WriteSettings and WriteRepository each parse a file, apply a
 * change and write the whole document back. LogLength and LogSince let a test read only what was
 * logged after a step, including the lines of a background worker.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using DeviceProvisionToolLibrary;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DeviceProvisionTool.Tests
{
    /// <summary>
    /// The tpp-upgrade routes and the eligible-device list against the update repository
    /// stand-in, whose data file (STUB_UPDATE_FILE) a test may rewrite; it is put back after.
    /// </summary>
    public class UpdateTests : IClassFixture<ProgramFactory>, IDisposable
    {
        private const string Upgrade = "/api/v1/utility/tpp-upgrade";
        private const string PackageUrl = "https://repo.cloud.example/package/ProvisioningService_1.1.0";
        private readonly ProgramFactory factory;
        private readonly HttpClient client;
        /// <summary>
        /// Null if the variable is unset, in which case File.ReadAllText in the constructor throws
        /// before any test runs.
        /// </summary>
        private readonly string repositoryFile = Environment.GetEnvironmentVariable("STUB_UPDATE_FILE");
        private readonly string repositoryData;
        /// <summary>
        /// Only the reference is kept and reassigned by Dispose, so a change made in place to this
        /// same list would not be undone.
        /// </summary>
        private readonly List<string> supportedModels = Setting.supportedModelsList;

        public UpdateTests(ProgramFactory factory)
        {
            this.factory = factory;
            factory.ResetSettings();
            client = factory.Client();
            repositoryData = File.ReadAllText(repositoryFile);
        }

        public void Dispose()
        {
            File.WriteAllText(repositoryFile, repositoryData);
            Setting.supportedModelsList = supportedModels;
            // The upgrade test leaves action set to "upgrade", so the state is reset for later
            // tests.
            Setting.stateData.action = "normal";
            Setting.stateData.state = "";
            factory.ResetSettings();
        }

        /// <summary>
        /// Read fresh from disk on each call, so a test sees what the server last wrote.
        /// </summary>
        private static JObject Settings() => JObject.Parse(File.ReadAllText(ProgramFactory.SettingsPath));

        private static void WriteSettings(Action<JToken> change)
        {
            JObject settings = Settings();
            // The change edits the data object in place; the whole document is then written back.
            change(settings["data"]);
            File.WriteAllText(ProgramFactory.SettingsPath, settings.ToString());
        }

        private void WriteRepository(Action<JObject> change)
        {
            // Each change starts from the saved original text, not the current file, so changes
            // never add up: the later clientVersion of 1.0.0 is applied to the original data.
            JObject data = JObject.Parse(repositoryData);
            change(data);
            File.WriteAllText(repositoryFile, data.ToString());
        }

        private async Task Post(string path)
        {
            HttpResponseMessage response = await client.PostAsync(path, null);
            Assert.True(response.StatusCode == HttpStatusCode.OK, await response.Content.ReadAsStringAsync());
        }

        private async Task<JToken> GetJson(string path, HttpStatusCode expected = HttpStatusCode.OK)
        {
            HttpResponseMessage response = await client.GetAsync(path);
            string body = await response.Content.ReadAsStringAsync();
            Assert.True(expected == response.StatusCode, body);
            return JToken.Parse(body);
        }

        /// <summary>
        /// Gives 0 when the log does not exist yet, so LogSince(0) reads the whole file.
        /// </summary>
        internal static long LogLength() => File.Exists(Setting.logger.LogPath) ? new FileInfo(Setting.logger.LogPath).Length : 0;

        internal static string LogSince(long start)
        {
            // FileShare.ReadWrite allows reading while the program's logger still holds the file
            // open for writing.
            using (var stream = new FileStream(Setting.logger.LogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(stream))
            {
                stream.Seek(start, SeekOrigin.Begin);
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Uses the same pattern and invariant culture that the tests parse lastCheckedTime with;
        /// CheckDate(30) gives this time thirty days ago.
        /// </summary>
        private static string CheckDate(int daysAgo) => DateTime.Now.AddDays(-daysAgo).ToString("MMM dd, yyyy HH:mm:ss", CultureInfo.InvariantCulture);

        [Fact]
        public async Task CloudPackage_RecordsTheNewerVersion_AndNoneWhenTheRepositoryHasNoNewer()
        {
            await Post(Upgrade + "/cloudPackage");
            JToken data = Settings()["data"];
            Assert.Equal("1.1.0 (120)", (string)data["newPackageVersion"]);
            Assert.Equal(PackageUrl + ".zip", (string)data["downloadUrl"]);
            Assert.Equal(PackageUrl + "/release-note", (string)data["releasenoteUrl"]);
            DateTime checkedAt = DateTime.ParseExact((string)data["lastCheckedTime"], "MMM dd, yyyy HH:mm:ss", CultureInfo.InvariantCulture);
            // Five minutes of tolerance either way; the raw text is the failure message.
            Assert.True(Math.Abs((DateTime.Now - checkedAt).TotalMinutes) < 5, (string)data["lastCheckedTime"]);

            // The repository answers 404: nothing newer is recorded, the check date is.
            WriteRepository(r => r["clientVersion"] = "1.1.0");
            // Cleared, so the not-empty check below proves the check wrote a new date even without
            // a newer version.
            WriteSettings(d => d["lastCheckedTime"] = "");
            await Post(Upgrade + "/cloudPackage");
            data = Settings()["data"];
            // All three recorded fields are compared as one array, so a failure shows every value.
            Assert.Equal(new[] { "", "", "" }, new[] { (string)data["newPackageVersion"], (string)data["downloadUrl"], (string)data["releasenoteUrl"] });
            Assert.NotEqual("", (string)data["lastCheckedTime"]);

            // Settings without a DLM environment ask the production repository.
            WriteRepository(r => r["clientVersion"] = "1.0.0");
            WriteSettings(d => ((JObject)d).Remove("DLM"));
            await Post(Upgrade + "/cloudPackage");
            Assert.Equal("1.1.0 (120)", (string)Settings()["data"]["newPackageVersion"]);
        }

        [Fact]
        public async Task Message_IsNewVersionWithNotes_UpToDateWithOnlyTheNotesAddress_NoChangeWithNothing()
        {
            // The notes are taken from the repository data saved at construction.
            JToken notes = JObject.Parse(repositoryData)["package"]["releaseNote"];
            await Post(Upgrade + "/cloudPackage");
            JToken message = (await GetJson(Upgrade + "/message"))["data"];
            Assert.Equal(new[] { "new-version", "1.0.0", "1.1.0" }, new[] { (string)message["type"], (string)message["currentVersion"], (string)message["newVersion"] });
            Assert.True(JToken.DeepEquals(notes, message["releaseNote"]), message.ToString());

            // Without a recorded new version the message becomes up-to-date but still carries the
            // notes.
            WriteSettings(d => d["newPackageVersion"] = "");
            message = (await GetJson(Upgrade + "/message"))["data"];
            Assert.Equal("up-to-date", (string)message["type"]);
            Assert.True(JToken.DeepEquals(notes, message["releaseNote"]), message.ToString());

            // The shipped settings hold no checked package, so the message is no-change and
            // newFeatures is JSON null.
            factory.ResetSettings();
            message = (await GetJson(Upgrade + "/message"))["data"];
            Assert.Equal("no-change", (string)message["type"]);
            Assert.Equal(JTokenType.Null, message["releaseNote"]["newFeatures"].Type);
        }

        [Fact]
        public async Task Upgrade_UnpacksThePackageWithItsSettingFile_ThenTheWindowsInstallerFailsAndIsLogged()
        {
            // Removing the folder first ensures the files checked below come from this run.
            if (Directory.Exists(Setting.autoUpdateFolderPath))
                Directory.Delete(Setting.autoUpdateFolderPath, true);
            await Post(Upgrade + "/cloudPackage");
            long logStart = LogLength();

            await Post(Upgrade);
            // The upgrade continues in a background worker, so the log is polled every 100 ms, up
            // to 300 times or about 30 s, for the exception line; if it never appears, the Matches
            // assertion below fails.
            for (int i = 0; i < 300 && !LogSince(logStart).Contains("TPP Update exception"); i++)
                await Task.Delay(100);

            string folder = Path.Combine(Setting.autoUpdateFolderPath, "ProvisioningService_1.1.0");
            Assert.StartsWith("ProvisioningService_1.1.0 1.1.0 (120)", File.ReadAllText(Path.Combine(folder, "readme.txt")));
            // The downloaded zip is removed once it has been unpacked.
            Assert.False(File.Exists(folder + ".zip"));
            JToken record = JToken.Parse(File.ReadAllText(Path.Combine(folder, "SettingFile.json")));
            Assert.Equal(PackageUrl + "/release-note", (string)record["releaseNoteUrl"]);
            // msiexec does not exist here: the exception is logged inside the worker.
            Assert.Matches("TPP Update exception: .*msiexec", LogSince(logStart));
            // After the failure the state route still reports action upgrade with an empty state.
            JToken state = await GetJson(Upgrade + "/state");
            Assert.Equal("upgrade", (string)state["data"]["action"]);
            Assert.Equal("", (string)state["data"]["state"]);
        }

        [Fact]
        public async Task LastCheck_AsksTheRepositoryAgainOnlyWhenTheLastCheckIsOverAWeekOld()
        {
            // Thirty days is over a week, so lastCheck queries the repository, records the newer
            // version and clears closeStatus.
            string old = CheckDate(30);
            WriteSettings(d => { d["lastCheckedTime"] = old; d["closeStatus"] = true; });
            long logStart = LogLength();
            await Post(Upgrade + "/lastCheck");
            JToken data = Settings()["data"];
            Assert.NotEqual(old, (string)data["lastCheckedTime"]);
            Assert.Equal("1.1.0 (120)", (string)data["newPackageVersion"]);
            Assert.False((bool)data["closeStatus"]);
            // Also logged during this lastCheck; the assertion checks for it.
            Assert.Contains("Updater doesn't exist", LogSince(logStart));

            // One day old, so no new check is made: the date and the empty version must stay as
            // written.
            string recent = CheckDate(1);
            WriteSettings(d => { d["lastCheckedTime"] = recent; d["newPackageVersion"] = ""; });
            // The check date is read in English whatever the host's culture (Thai counts the years
            // of another calendar).
            CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("th-TH");
            // The finally restores the default culture even when Post fails its assertion.
            try { await Post(Upgrade + "/lastCheck"); } finally { CultureInfo.DefaultThreadCurrentCulture = null; }
            data = Settings()["data"];
            Assert.Equal(recent, (string)data["lastCheckedTime"]);
            Assert.Equal("", (string)data["newPackageVersion"]);
        }

        [Fact]
        public async Task UpdateModelList_TakesTheRepositorysModels_AndKeepsTheLocalOnesWhenItIsDown()
        {
            await Post("/api/v1/utility/general/updateModelList");
            Assert.True(JToken.DeepEquals(JObject.Parse(repositoryData)["models"], Settings()["data"]["models"]));
            // The static model list follows the repository's models in order.
            Assert.Equal(new[] { "AIG-301", "GW-300", "GW-200", "GW-210" }, Setting.supportedModelsList);
            JToken versions = await GetJson("/api/v1/utility/general/tpeSupport/GW-300");
            Assert.Equal(new[] { "2.2.0", "2.3.0", "2.4.0" }, versions["data"].ToObject<string[]>());
            JToken capability = await GetJson("/api/v1/utility/plan/capability");
            // Capability lists each model with its support mode, including the platform model
            // GW-210 from the repository.
            Assert.Contains(capability["data"], m => (string)m["model"] == "GW-210" && (string)m["supportMode"] == "platform");

            factory.ResetSettings();
            string local = Settings()["data"]["models"].ToString();
            // Marking the repository as down makes the update fail, so the local models must stay
            // unchanged.
            WriteRepository(r => r["down"] = true);
            await Post("/api/v1/utility/general/updateModelList");
            Assert.Equal(local, Settings()["data"]["models"].ToString());
            await GetJson("/api/v1/utility/general/tpeSupport/GW-300", HttpStatusCode.BadRequest);
            // With only the shipped models, GW-300 is unknown (400) and capability lists two
            // models.
            Assert.Equal(2, ((JArray)(await GetJson("/api/v1/utility/plan/capability"))["data"]).Count);
        }
    }
}
