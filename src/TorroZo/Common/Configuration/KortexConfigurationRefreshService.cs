/*
 * Runs a hosted background loop. After a fixed 30-second startup delay, it calls Reload on the
 * application's configuration root, then waits FetchInterval seconds before repeating. Reload
 * makes every provider run Load again, including the remote-fetching provider, which keeps its
 * previous values if the fetch fails.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace TorroZo.Common.Configuration;

/// <summary>
/// Background service that periodically refreshes configuration from Kortex
/// </summary>
public class KortexConfigurationRefreshService : BackgroundService
{
    private readonly KortexConfigurationClient _client;
    private readonly IConfiguration _configuration;
    private readonly KortexBootstrapConfiguration _config;
    private readonly ILogger<KortexConfigurationRefreshService> _logger;

    public KortexConfigurationRefreshService(
        KortexConfigurationClient client,
        IConfiguration configuration,
        KortexBootstrapConfiguration config,
        ILogger<KortexConfigurationRefreshService> logger)
    {
        _client = client;
        _configuration = configuration;
        _config = config;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("Kortex Configuration Refresh Service started (interval: {Interval}s)", 
            _config.FetchInterval);

        // Initial delay to let the app start up
        await Task.Delay(TimeSpan.FromSeconds(30), stoppingToken);

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                _logger.LogDebug("Refreshing configuration from Kortex...");
                
                // Reload makes the Kortex provider fetch the configuration itself
                if (_configuration is IConfigurationRoot root)
                {
                    // Reload is skipped without logging when the injected IConfiguration is not an
                    // IConfigurationRoot. Reload also raises the root's change token, so listeners
                    // see the new values.
                    root.Reload();
                    _logger.LogInformation("Configuration refreshed from Kortex");
                }
            }
            catch (Exception ex)
            {
                // Exceptions from any provider's Load are logged here, and the loop goes on to the
                // next interval.
                _logger.LogError(ex, "Error refreshing configuration from Kortex");
            }

            // Wait for next refresh interval
            await Task.Delay(TimeSpan.FromSeconds(_config.FetchInterval), stoppingToken);
        }

        _logger.LogInformation("Kortex Configuration Refresh Service stopped");
    }
}
