using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using StackExchange.Redis;
using TorroZo.Common.Global;
using Xunit;

namespace TorroZo.Services.Tests;

public class HealthCheckTests
{
    [Fact]
    public async Task RedisAndSqlServerChecksAreHealthyAgainstTheirServers()
    {
        await using var app = TestHost.Build();
        var health = app.Services.GetRequiredService<HealthCheckService>();
        // The first runs open the connections and may be slower than the checks' thresholds (Degraded)
        var report = await health.CheckHealthAsync();
        // Allows up to six runs in all, stopping at the first fully Healthy report; if a check is
        // still Degraded after the sixth, the per-entry asserts below fail.
        for (var run = 0; run < 5 && report.Status != HealthStatus.Healthy; run++)
            report = await health.CheckHealthAsync();

        Assert.Equal(HealthStatus.Healthy, report.Entries["redis"].Status);
        Assert.Equal(HealthStatus.Healthy, report.Entries["sqlserver"].Status);
    }

    /// <summary>The Redis cache connects when it is created, so the first probe does not pay for the connection (Degraded)</summary>
    [Fact]
    public async Task TheRedisCacheIsConnectedBeforeItsFirstUse()
    {
        // The unique client name lets the CLIENT LIST lookup below pick out this host's connection
        // from any other connection to the same server.
        var name = $"probe-{Guid.NewGuid():N}";
        await using var app = TestHost.Build($"--ConnectionStrings:Redis=127.0.0.1:6380,abortConnect=false,name={name}");
        // Nothing is called on the resolved instance, so a matching entry in the client list can
        // only come from resolving it.
        app.Services.GetRequiredService<OeCore>();

        // allowAdmin=true is needed because StackExchange.Redis refuses admin commands such as
        // CLIENT LIST without it.
        using var redis = await ConnectionMultiplexer.ConnectAsync("127.0.0.1:6380,allowAdmin=true");
        Assert.Contains(name, (await redis.GetServer("127.0.0.1", 6380).ClientListAsync()).Select(c => c.Name));
    }

    [Fact]
    public async Task ChecksAreUnhealthyWithRedisOffAndNoConnectionString()
    {
        // abortConnect=false lets the host build although nothing listens on 6399, and the 500 ms
        // timeouts keep the failing Redis probe short.
        await using var app = TestHost.Build("--ConnectionStrings:Redis=127.0.0.1:6399,abortConnect=false,connectTimeout=500,syncTimeout=500",
            "--ConnectionStrings:DatabasesCoreDb=");

        var report = await app.Services.GetRequiredService<HealthCheckService>().CheckHealthAsync();

        Assert.Equal(HealthStatus.Unhealthy, report.Entries["redis"].Status);
        // The empty override blanks the connection string, so the SQL check fails before any
        // connection attempt, with this fixed description.
        Assert.Equal("Db connection string not identified.", report.Entries["sqlserver"].Description);
        Assert.Equal(HealthStatus.Unhealthy, report.Entries["sqlserver"].Status);
    }
}
