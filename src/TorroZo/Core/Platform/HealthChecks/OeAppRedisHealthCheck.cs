/*
 * Reports the health of the Redis data cache by writing a sample ResponseMessage under a fixed key
 * and reading it back, timing each step with one stopwatch. Each step can end the check early: a
 * failed or missing response gives Unhealthy, and a step taking 100 ms or more gives Degraded,
 * both after logging through PerformanceUtils.CheckAndAlertPerformance. When Redis caching is
 * disabled, the check reports Healthy without touching the cache.
 */
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Microsoft.Extensions.Logging;
using TorroZo.Restme;

namespace TorroZo.Core.Platform.HealthChecks;

/// <summary>
/// Health check for Redis cache connection for the entire application's domain
/// </summary>
public class OeAppRedisHealthCheck : IHealthCheck
{
    private OeCore _oeCore;
    /// <summary>
    /// Threshold in milliseconds that is passed as defaultThresholdMs; the elapsed-time comparisons
    /// below use the literal 100, not this constant.
    /// </summary>
    private const int ExpectedRedisMaxResponseTime = 100;
    public OeAppRedisHealthCheck(OeCore oeCore)
    {
        _oeCore = oeCore;
    }
    
    public Task<HealthCheckResult> CheckHealthAsync(HealthCheckContext context, CancellationToken cancellationToken = default)
    {
        using var activity = this._oeCore
                                .CreateActivity<IHealthCheck>();
        
        // Check Redis connection if configured
        if (_oeCore.DataCacheRedisEnabled)
        {
            // request a sample health-check key which will always return a success response
            var healthCheckUrl = "health-checks/redis.json";
            
            // Test Write Operation
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            
            // If DataCacheRedis is null, the call is skipped and response stays null, which the
            // next check treats as a failure.
            var response = _oeCore.DataCacheRedis?.Post<ResponseMessage>(healthCheckUrl, 
                                new ResponseMessage(string.Empty, "redis health check", success: true, code: "TotalRecordsCount"),
                                TimeSpan.FromMinutes(1));
            // Worked cases: a null response gives !null = null, and ?? true turns that into true,
            // so the result is Unhealthy; Success false also gives true; only Success true
            // continues.
            if (!response?.Success ?? true)
            {
                PerformanceUtils.CheckAndAlertPerformance(stopwatch , message: "Redis Write Health Check failed", defaultThresholdMs: ExpectedRedisMaxResponseTime, LogLevel.Critical);
                return Task.FromResult(HealthCheckResult.Unhealthy($"Redis Write test failed. "));
            }

            // A slow write returns Degraded at once, so the read test does not run in that case.
            if(100 <= stopwatch.ElapsedMilliseconds)
            {
                PerformanceUtils.CheckAndAlertPerformance(stopwatch, $"Redis Write Health Check completed in {stopwatch.ElapsedMilliseconds}ms, slower than expected {ExpectedRedisMaxResponseTime}ms", defaultThresholdMs: ExpectedRedisMaxResponseTime, LogLevel.Debug);
                return Task.FromResult(HealthCheckResult.Degraded($"Redis Write completed in {stopwatch.ElapsedMilliseconds}ms, slower than expected {ExpectedRedisMaxResponseTime}ms"));
            }
            
            // Test Retrieve Operation
            stopwatch.Restart();
            // The stopwatch was restarted just before this call, so only the read is timed, and
            // the read targets the key written above.
            var retrieveResponse = _oeCore.DataCacheRedis?.Get<ResponseMessage>(healthCheckUrl);
            if(!retrieveResponse?.Success ?? true)
            {
                PerformanceUtils.CheckAndAlertPerformance(stopwatch , message: "Redis Get Health Check failed", defaultThresholdMs: ExpectedRedisMaxResponseTime, LogLevel.Critical );
                return Task.FromResult(HealthCheckResult.Unhealthy($"Redis Get test failed. "));
            }

            if(100 <= stopwatch.ElapsedMilliseconds)
            {
                PerformanceUtils.CheckAndAlertPerformance(stopwatch, $"Redis Get Health Check completed in {stopwatch.ElapsedMilliseconds}ms, slower than expected {ExpectedRedisMaxResponseTime}ms", defaultThresholdMs: ExpectedRedisMaxResponseTime, LogLevel.Debug);
                return Task.FromResult(HealthCheckResult.Degraded($"Redis Get completed in {stopwatch.ElapsedMilliseconds}ms, slower than expected {ExpectedRedisMaxResponseTime}ms"));
            }
            // Healthy is reached here only when both the write and the read succeed in under 100
            // ms each.
            return Task.FromResult(HealthCheckResult.Healthy());
        }
        return Task.FromResult(HealthCheckResult.Healthy());
    }



}
