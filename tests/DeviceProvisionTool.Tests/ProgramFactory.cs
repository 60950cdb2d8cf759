using System;
using System.IO;
using System.Net.Http;
using DeviceProvisionToolLibrary;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;

namespace DeviceProvisionTool.Tests
{
    /// <summary>
    /// The program as it runs (Production: errors go to /Home/Error; web root in the publish
    /// folder), with the settings JSON of the publish folder reset to the shipped one.
    /// </summary>
    public class ProgramFactory : WebApplicationFactory<AspDotNetWebServer2.Program>
    {
        public ProgramFactory()
        {
            // The program's steps block pool threads (background workers, synchronous device calls)
            // beside the test host's own: without spare threads, a device login can wait past its
            // 3 s timeout on a two-core machine.
            System.Threading.ThreadPool.SetMinThreads(32, 32);
            ResetSettings();
        }

        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            builder.UseEnvironment("Production");
            // The web root of the published program (its content root is the publish folder),
            // rather than one beside the test host's dotnet executable.
            builder.UseWebRoot(Path.Combine(Setting.BaseDirectoryPath, "wwwroot"));
        }

        public HttpClient Client()
        {
            return CreateClient(new WebApplicationFactoryClientOptions { BaseAddress = new Uri("https://localhost/") });
        }

        public static string SettingsPath => Path.Combine(Setting.BaseDirectoryPath, GetEligibleDeviceUCO.ConfigFileName);

        /// <summary>
        /// Puts the shipped settings JSON back where Setting.SetBasePath reads it.
        /// </summary>
        public void ResetSettings()
        {
            Setting.SetBasePath();
            File.Copy(Path.Combine(AppContext.BaseDirectory, GetEligibleDeviceUCO.ConfigFileName), SettingsPath, true);
            Setting.GeneralEligibleDeviceList = new EligibleDeviceRoot();
        }
    }
}
