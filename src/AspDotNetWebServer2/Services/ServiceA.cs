/*
 * Background service that logs one line when the host starts it and another when the host signals
 * shutdown; it does no other work.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace AspDotNetCoreService.Services
{
    /// <summary>
    /// The program's hosted service: it logs its start and stop.
    /// </summary>
    public class ServiceA : BackgroundService
    {
        private readonly ILogger<ServiceA> logger;

        public ServiceA(ILogger<ServiceA> logger)
        {
            this.logger = logger;
        }

        protected override Task ExecuteAsync(CancellationToken stoppingToken)
        {
            logger.LogInformation("ServiceA is starting.");
            // The callback on stoppingToken, not a running loop, logs the stop message when the
            // host cancels the token.
            stoppingToken.Register(() => logger.LogInformation("ServiceA is stopping."));
            return Task.CompletedTask;
        }
    }
}
