/*
 * Builds and runs a generic host that can run as a Windows service, hosting the ServiceA
 * background service alongside a Kestrel web server. The content root is the folder holding the
 * running executable, not the working directory, and the web root is its wwwroot subfolder.
 * Kestrel listens for HTTPS on port 5001 on all interfaces and does not ask clients for
 * certificates. StartupDefault supplies the services and the request pipeline.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using AspDotNetCoreService.Services;
using System.IO;
using DeviceProvisionToolLibrary;
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Server.Kestrel.Https;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using System.Diagnostics;

namespace AspDotNetWebServer2
{
    public class Program
    {
        public static async Task Main(string[] args)
        {
            await CreateHostBuilder(args).Build().RunAsync();
        }

        public static IHostBuilder CreateHostBuilder(string[] args) =>
            Host.CreateDefaultBuilder(args).UseWindowsService()
            .ConfigureServices((hostContext, services) =>
            {
                services.AddHostedService<ServiceA>();
            })
                .ConfigureWebHostDefaults(
                    webBuilder =>
                    {
                        string pathToContentRoot = string.Empty;
                        // A Windows service is not started in its install folder, so paths are
                        // taken from the executable's own file path; for example,
                        // C:\App\Server.exe gives a content root of C:\App and a web root of
                        // C:\App\wwwroot.
                        ProcessModule processModule = Process.GetCurrentProcess().MainModule;
                        string pathToExe = processModule.FileName;
                        pathToContentRoot = Path.GetDirectoryName(pathToExe);
                        webBuilder.UseContentRoot(pathToContentRoot);
                        string pathToWebRoot =  Path.GetFullPath(Path.Combine(pathToContentRoot, "wwwroot"));
                        webBuilder.UseWebRoot(pathToWebRoot);
                        webBuilder.ConfigureKestrel((o) => {
                            o.ConfigureHttpsDefaults((c) => c.ClientCertificateMode = ClientCertificateMode.NoCertificate);
                        });
                        webBuilder.UseStartup<StaticFilesSample.StartupDefault>();
                        webBuilder.UseUrls("https://*:5001");
                    });
    }
}
