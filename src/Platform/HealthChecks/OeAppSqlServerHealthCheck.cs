/*
 * Reports SQL Server health by running a check query through HealthCheckRepository and timing it
 * with a stopwatch. With no core connection string it returns Unhealthy without querying. A true
 * result is Healthy under 500 ms and Degraded at or over it, and a false result is Unhealthy. Any
 * exception is passed to PerformanceUtils at Critical level and returned as Unhealthy with the
 * exception message appended.
 */
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Microsoft.Extensions.Logging;
using TorroZo.Data.Repositories.Platform;

namespace TorroZo.Services.Platform.HealthChecks;

public class OeAppSqlServerHealthCheck : IHealthCheck
{
    private OeCore _oeCore;
    private HealthCheckRepository _healthCheckRepository;
    private const int ExpectedConnectionMaxResponseTime = 500;
    private const int ExpectedMaxExecutionTime = 5000;

    public OeAppSqlServerHealthCheck(OeCore oeCore, HealthCheckRepository healthCheckRepository)
    {
        _oeCore = oeCore;
        _healthCheckRepository = healthCheckRepository;
    }

    public async Task<HealthCheckResult> CheckHealthAsync(HealthCheckContext context,
        CancellationToken cancellationToken = default)
    {
        if (_oeCore.DatabasesCoreDbConnectionString.IsNotNullOrEmpty())
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                if(await _healthCheckRepository.SelectQueryCheckAsync())
                {   
                    // For example, a check that returns true after 620 ms is Degraded, while one
                    // that returns true at 499 ms is Healthy.
                    if (sw.ElapsedMilliseconds >= ExpectedConnectionMaxResponseTime)
                    {
                        PerformanceUtils.CheckAndAlertPerformance(sw, $"SQL Server query completed in {sw.ElapsedMilliseconds}ms, slower than expected {ExpectedConnectionMaxResponseTime}ms", ExpectedConnectionMaxResponseTime, LogLevel.Debug);
                        return HealthCheckResult.Degraded($"SQL Server query completed in {sw.ElapsedMilliseconds}ms, slower than expected {ExpectedConnectionMaxResponseTime}ms");
                    }
                    
                    sw.Restart();
                    return HealthCheckResult.Healthy();
                }
                return HealthCheckResult.Unhealthy("SQL Server query health check failed.");
            }
            catch (Exception e)
            {
                // Hands the stopwatch and the 5000 ms execution limit to the alert helper at
                // Critical level.
                PerformanceUtils.CheckAndAlertPerformance(sw, "SQL Server connection issue - basic query Health Check execution failed.", ExpectedMaxExecutionTime, LogLevel.Critical);
                return HealthCheckResult.Unhealthy("SQL Server query health check failed. " + e.Message);
            }
        }

        return HealthCheckResult.Unhealthy("Db connection string not identified.");
    }
}
