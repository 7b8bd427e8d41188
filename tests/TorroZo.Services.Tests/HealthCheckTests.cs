using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Xunit;

namespace TorroZo.Services.Tests;

public class HealthCheckTests
{
    [Fact]
    public async Task RedisAndSqlServerChecksAreHealthyAgainstTheirServers()
    {
        await using var app = TestHost.Build();
        var health = app.Services.GetRequiredService<HealthCheckService>();
        await health.CheckHealthAsync(); // the first run opens the connections, which may report Degraded

        var report = await health.CheckHealthAsync();

        Assert.Equal(HealthStatus.Healthy, report.Entries["redis"].Status);
        Assert.Equal(HealthStatus.Healthy, report.Entries["sqlserver"].Status);
    }

    [Fact]
    public async Task ChecksAreUnhealthyWithRedisOffAndNoConnectionString()
    {
        await using var app = TestHost.Build("--ConnectionStrings:Redis=127.0.0.1:6399,abortConnect=false,connectTimeout=500,syncTimeout=500",
            "--ConnectionStrings:DatabasesCoreDb=");

        var report = await app.Services.GetRequiredService<HealthCheckService>().CheckHealthAsync();

        Assert.Equal(HealthStatus.Unhealthy, report.Entries["redis"].Status);
        Assert.Equal("Db connection string not identified.", report.Entries["sqlserver"].Description);
        Assert.Equal(HealthStatus.Unhealthy, report.Entries["sqlserver"].Status);
    }
}
