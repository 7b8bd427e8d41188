using TorroZo.Services.Biz.Subscriptions;
using TorroZo.Services.Obelisk.Security;

namespace TorroZo.Host;

/// <summary>
/// Runs the periodic work the services leave to a scheduler, every ScheduledJobs:IntervalSeconds: due plan change requests,
/// scheduled plan changes, ended trials (with warnings ScheduledJobs:TrialWarningDays ahead) and expired mail sessions
/// </summary>
public class ScheduledJobsService(IServiceProvider services, IConfiguration configuration, ILogger<ScheduledJobsService> logger) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(configuration.GetValue("ScheduledJobs:IntervalSeconds", 300)));
        while (await timer.WaitForNextTickAsync(stoppingToken))
        {
            try
            {
                var changes = services.GetRequiredService<SubscriptionUpgradeDowngradeService>();
                await changes.ProcessPendingChangeRequestsAsync();
                await changes.ProcessScheduledChangesAsync(stoppingToken);
                await services.GetRequiredService<SubscriptionService>()
                    .ProcessExpiringTrialsAsync(configuration.GetValue("ScheduledJobs:TrialWarningDays", 3), stoppingToken);
                services.GetRequiredService<AuthenticationService>().CleanupExpiredSessions();
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                logger.LogError(ex, "Scheduled jobs failed");
            }
        }
    }
}
