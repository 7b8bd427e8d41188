/*
 * Tests the Obelisk mail-filtering services on Redis as the distributed cache. Each test builds
 * its own app through BuildAsync, passing MailServer:Security overrides as command-line arguments,
 * and BuildAsync first clears the allow and deny list keys. Redis keeps greylist and rate-limit
 * entries between runs, so tests use random addresses, the run tag in keys, or clear the greylist
 * key first. Timings use real delays just past each window or greylist delay.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.ML;
using TorroZo.Common.Obelisk.AntiSpam;
using TorroZo.Common.Obelisk.Email;
using TorroZo.Data.Repositories;
using TorroZo.Restme.MongoDb;
using TorroZo.Restme.MongoDb.DataTypes;
using TorroZo.Services.Obelisk.Security;
using Xunit;
using InfraRateLimit = TorroZo.Common.Obelisk.Infrastructure.IDistributedRateLimitService;
using IDistributedAiModelService = TorroZo.Common.Obelisk.Infrastructure.IDistributedAiModelService;

namespace TorroZo.Services.Tests;

/// <summary>
/// Obelisk mail filtering: IP allow/deny lists and greylisting, both rate limiters, the shared AI model store; Redis as IDistributedCache
/// </summary>
[Collection("db")]
public class MailFilteringTests
{
    /// <summary>
    /// One tag per test run, shared by every test in this class; it makes rate-limit, sender and
    /// user keys new for each run.
    /// </summary>
    private static readonly string Run = Guid.NewGuid().ToString("N")[..8];

    /// <summary>
    /// Arguments such as --MailServer:Security:GreylistDelay=00:00:01 override configuration. The
    /// two list keys are cleared because the lists live only in Redis and would otherwise carry
    /// over from earlier tests. Callers dispose the app with await using.
    /// </summary>
    private static async Task<WebApplication> BuildAsync(params string[] args)
    {
        var app = TestHost.Build(args);
        var cache = app.Services.GetRequiredService<IDistributedCache>();
        await cache.RemoveAsync("ip_whitelist");
        await cache.RemoveAsync("ip_blacklist");
        return app;
    }

    [Fact]
    public async Task IpFiltering_AllowAndBlockLists_IPv4_IPv6_Cidr()
    {
        // Deny-list entries are given by array index in configuration: one IPv4 /24 and one IPv6
        // /48 range.
        await using var app = await BuildAsync("--MailServer:Security:EnableIpWhitelist=true",
            "--MailServer:Security:BlacklistedIps:0=203.0.113.0/24", "--MailServer:Security:BlacklistedIps:1=2001:db8:bad::/48");
        var filter = app.Services.GetRequiredService<IIpFilteringService>();

        var blocked = await filter.IsIpAllowedAsync("203.0.113.7", "SMTP");
        Assert.False(blocked.IsAllowed);
        Assert.True(blocked.IsBlacklisted);
        Assert.Equal(IpFilterAction.Block, blocked.Action);
        // 2001:db8:bad:1::25 shares the first 48 bits, 2001:0db8:0bad, with the /48 range.
        Assert.False((await filter.IsIpAllowedAsync("2001:db8:bad:1::25", "SMTP")).IsAllowed);
        // The IPv4-mapped IPv6 form is matched against the IPv4 range, and the IMAP check is
        // refused as well.
        Assert.False((await filter.IsIpAllowedAsync("::ffff:203.0.113.9", "IMAP")).IsAllowed);
        // The third group 600d differs from bad, so this address is outside the range. With the
        // allow list enabled, an unlisted address is still allowed.
        var allowed = await filter.IsIpAllowedAsync("2001:db8:600d::1", "SMTP");
        Assert.True(allowed.IsAllowed);
        Assert.Equal(IpFilterAction.Allow, allowed.Action);

        // the allow list wins over the deny list
        Assert.True(await filter.WhitelistIpAsync("203.0.113.5", "partner relay"));
        // The address lies in the blocked /24, yet it is allowed and reported as whitelisted.
        var whitelisted = await filter.IsIpAllowedAsync("203.0.113.5", "SMTP");
        Assert.True(whitelisted.IsAllowed && whitelisted.IsWhitelisted);

        // a single IPv6 address, written differently, then removed; an expired entry no longer blocks
        Assert.True(await filter.BlacklistIpAsync("2001:db8:1::1", "abuse"));
        // The uncompressed, upper-case form matches the compressed entry, so addresses are
        // compared in parsed form, not as text.
        Assert.False((await filter.IsIpAllowedAsync("2001:DB8:1:0:0:0:0:1", "SMTP")).IsAllowed);
        Assert.True(await filter.RemoveFromBlacklistAsync("2001:db8:1::1"));
        Assert.True((await filter.IsIpAllowedAsync("2001:db8:1::1", "SMTP")).IsAllowed);
        // The entry's expiry is already a second in the past.
        Assert.True(await filter.BlacklistIpAsync("192.0.2.44", "old", DateTime.UtcNow.AddSeconds(-1)));
        Assert.True((await filter.IsIpAllowedAsync("192.0.2.44", "SMTP")).IsAllowed);
        // The expired entry is also left out of the listing.
        Assert.DoesNotContain(await filter.GetBlacklistedIpsAsync(), e => e.IpAddress == "192.0.2.44");

        // the lists are kept only in Redis, so their keys do not expire
        await using var redisConnection = await StackExchange.Redis.ConnectionMultiplexer.ConnectAsync(app.Configuration.GetConnectionString("Redis")!);
        var redis = redisConnection.GetDatabase();
        // A null time to live means the key has no expiry.
        Assert.Equal(new TimeSpan?[] { null, null }, new[] { await redis.KeyTimeToLiveAsync("ip_blacklist"), await redis.KeyTimeToLiveAsync("ip_whitelist") });
    }

    /// <summary>
    /// The cases include both sides of the /25 boundary at .128, and both sides of the /60, which
    /// covers fourth groups 0x10 to 0x1f, so 0x12 is inside and 0x20 is not. A range of one family
    /// never matches an address of the other, except the IPv4-mapped form.
    /// </summary>
    [Theory]
    [InlineData("10.1.2.3", "10.0.0.0/8", true)]
    [InlineData("11.1.2.3", "10.0.0.0/8", false)]
    [InlineData("192.168.1.130", "192.168.1.128/25", true)]
    [InlineData("192.168.1.127", "192.168.1.128/25", false)]
    [InlineData("2001:db8:abcd:12::1", "2001:db8:abcd:10::/60", true)]
    [InlineData("2001:db8:abcd:20::1", "2001:db8:abcd:10::/60", false)]
    [InlineData("::ffff:10.9.9.9", "10.0.0.0/8", true)]
    [InlineData("10.9.9.9", "::/0", false)]
    [InlineData("2001:db8::1", "0.0.0.0/0", false)]
    public async Task CidrMatching_PrefixBitsPerAddressFamily(string ip, string range, bool blocked)
    {
        // Each case configures exactly one deny-list entry and checks only IsBlacklisted.
        await using var app = await BuildAsync($"--MailServer:Security:BlacklistedIps:0={range}");
        var result = await app.Services.GetRequiredService<IIpFilteringService>().IsIpAllowedAsync(ip, "SMTP");
        Assert.Equal(blocked, result.IsBlacklisted);
    }

    [Fact]
    public async Task Greylisting_LetsARetryThroughAfterTheDelay()
    {
        // Greylisting is enabled with a 1-second delay.
        await using var app = await BuildAsync("--MailServer:Security:EnableGreylisting=true", "--MailServer:Security:GreylistDelay=00:00:01");
        var filter = app.Services.GetRequiredService<IIpFilteringService>();
        // A random last octet, plus removing its greylist key, means the first attempt counts as
        // the first connection.
        var ip = $"198.51.100.{Random.Shared.Next(1, 254)}";
        await app.Services.GetRequiredService<IDistributedCache>().RemoveAsync("greylist:" + ip);

        // The first attempt is refused with action Greylist, and so is a retry inside the delay.
        var first = await filter.IsIpAllowedAsync(ip, "SMTP");
        Assert.False(first.IsAllowed);
        Assert.Equal(IpFilterAction.Greylist, first.Action);
        Assert.False((await filter.IsIpAllowedAsync(ip, "SMTP")).IsAllowed);

        // 1.3 seconds is past the 1-second delay, so the next retry passes.
        await Task.Delay(1300);
        var retry = await filter.IsIpAllowedAsync(ip, "SMTP");
        Assert.True(retry.IsAllowed);
        Assert.False(retry.IsGreylisted);
        Assert.True((await filter.IsIpAllowedAsync(ip, "SMTP")).IsAllowed); // and so is the next message
    }

    [Fact]
    public async Task GreylistTiming_FirstSeenAttemptsAndTimeRemaining()
    {
        // Greylisting is not enabled here, but CheckGreylistAsync still records and times the
        // address, with a 2-second delay.
        await using var app = await BuildAsync("--MailServer:Security:GreylistDelay=00:00:02");
        var filter = app.Services.GetRequiredService<IIpFilteringService>();
        var ip = $"2001:db8:9e::{Random.Shared.Next(1, 9999)}";
        await app.Services.GetRequiredService<IDistributedCache>().RemoveAsync("greylist:" + ip);

        var first = await filter.CheckGreylistAsync(ip);
        Assert.True(first.ShouldGreylist && first.IsFirstConnection);
        // The first connection has the whole 2 seconds remaining.
        Assert.Equal(TimeSpan.FromSeconds(2), first.TimeRemaining);
        await Task.Delay(500);
        var second = await filter.CheckGreylistAsync(ip);
        Assert.True(second.ShouldGreylist);
        Assert.False(second.IsFirstConnection);
        // After about 0.5 seconds, this is attempt 2 with the same first-seen time, and about 1.5
        // seconds remain; the range allows for slack.
        Assert.Equal(2, second.AttemptCount);
        Assert.Equal(first.FirstSeenAt, second.FirstSeenAt, TimeSpan.FromMilliseconds(1));
        Assert.InRange(second.TimeRemaining, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1.6));
        // About 2.2 seconds in total have now passed, beyond the 2-second delay.
        await Task.Delay(1700);
        Assert.False((await filter.CheckGreylistAsync(ip)).ShouldGreylist);
    }

    [Fact]
    public async Task SecurityRateLimit_WithinOverAndWindowReset_ProtocolRuleBlocksIPv6()
    {
        await using var app = await BuildAsync();
        // This is the security limiter from the Security namespace, not the infrastructure limiter
        // used in the next test.
        var limiter = app.Services.GetRequiredService<IDistributedRateLimitService>();
        var key = $"test:{Run}:sliding";

        // With a limit of 3 per second, the remaining count goes 2, 1, 0.
        Assert.Equal(new[] { 2, 1, 0 }, new[]
        {
            (await limiter.IsAllowedAsync(key, 3, TimeSpan.FromSeconds(1))).RemainingRequests,
            (await limiter.IsAllowedAsync(key, 3, TimeSpan.FromSeconds(1))).RemainingRequests,
            (await limiter.IsAllowedAsync(key, 3, TimeSpan.FromSeconds(1))).RemainingRequests
        });
        // The fourth request in the window is denied with this reason.
        var over = await limiter.IsAllowedAsync(key, 3, TimeSpan.FromSeconds(1));
        Assert.False(over.IsAllowed);
        Assert.Equal("Rate limit exceeded", over.DenialReason);
        // 1.1 seconds later the window has passed, and a request is allowed again.
        await Task.Delay(1100);
        Assert.True((await limiter.IsAllowedAsync(key, 3, TimeSpan.FromSeconds(1))).IsAllowed);
        // Ten requests start together on a fresh key with a 1-minute window, and exactly 3 must
        // pass.
        var burst = await Task.WhenAll(Enumerable.Range(0, 10).Select(_ => limiter.IsAllowedAsync(key + ":burst", 3, TimeSpan.FromMinutes(1))));
        Assert.Equal(3, burst.Count(r => r.IsAllowed)); // requests arriving together are counted one by one

        // SMTP LOGIN: 10 a minute, then a 30-minute block that also stops other keys of this IPv6 address
        var ip = $"2001:db8:{Random.Shared.Next(1, 0xffff):x}::{Random.Shared.Next(1, 0xffff):x}";
        // The SMTP LOGIN rule allows 10 requests, each of which passes.
        for (var i = 0; i < 10; i++)
            Assert.True((await limiter.IsAllowedAsync(ip, "SMTP", "LOGIN")).IsAllowed);
        // The 11th is refused and blocks the address for 30 minutes.
        var exceeded = await limiter.IsAllowedAsync(ip, "SMTP", "LOGIN");
        Assert.True(!exceeded.IsAllowed && exceeded.IsBlocked);
        Assert.Equal(TimeSpan.FromMinutes(30), exceeded.BlockExpiryTime);
        Assert.True(await limiter.IsIpBlockedAsync(ip));
        // The block covers the whole address, so another protocol and command are refused too.
        var other = await limiter.IsAllowedAsync(ip, "IMAP", "FETCH");
        Assert.True(!other.IsAllowed && other.IsBlocked);
        // Unblocking returns true and lifts the block for every key of that address.
        Assert.True(await limiter.UnblockIpAsync(ip));
        Assert.True((await limiter.IsAllowedAsync(ip, "IMAP", "FETCH")).IsAllowed);
    }

    [Fact]
    public async Task InfrastructureRateLimit_FixedWindowCounter()
    {
        await using var app = await BuildAsync();
        // The infrastructure limiter keeps a fixed-window counter in the distributed cache.
        var limiter = app.Services.GetRequiredService<InfraRateLimit>();
        var key = $"imap_rate_limit:{Run}";
        var window = TimeSpan.FromSeconds(3); // the Redis cache keeps expiries in whole seconds

        // With a maximum of 2, the first two calls are not limited and the third is.
        Assert.False(await limiter.IsRateLimitedAsync(key, 2, window));
        Assert.False(await limiter.IsRateLimitedAsync(key, 2, window));
        Assert.True(await limiter.IsRateLimitedAsync(key, 2, window));
        var info = await limiter.GetRateLimitInfoAsync(key);
        // The count stays at 2 after the limited call, so a refused request is not counted.
        Assert.Equal((2, 2), (info!.CurrentCount, info.MaxRequests));
        await Task.Delay(3100);
        // 3.1 seconds later the 3-second window has ended, and this request starts a new one.
        Assert.False(await limiter.IsRateLimitedAsync(key, 2, window));
        // The count is 1, for the request just made in the new window.
        Assert.Equal(1, await limiter.GetCurrentCountAsync(key, window));

        // requests arriving together are counted one by one
        var burst = await Task.WhenAll(Enumerable.Range(0, 10).Select(_ => limiter.IsRateLimitedAsync(key + ":burst", 3, window)));
        // Of ten calls started together with a maximum of 3, exactly 3 are not limited.
        Assert.Equal(3, burst.Count(limited => !limited));
    }

    [Fact]
    public async Task AiModelStore_ModelsAndSharedData()
    {
        await using var app = await BuildAsync();
        var store = app.Services.GetRequiredService<IDistributedAiModelService>();
        var ml = await store.GetMLContextAsync();
        // A one-column copy transform fitted on a single row gives a small model to store.
        var model = ml.Transforms.CopyColumns("Y", "X").Fit(ml.Data.LoadFromEnumerable(new[] { new Row { X = 1f } }));

        // The lower bound is one second back, so a stored time rounded down still falls in range.
        var before = DateTime.UtcNow.AddSeconds(-1);
        Assert.True(await store.UpdateSpamModelAsync(model));
        Assert.True(await store.IsModelAvailableAsync("spam"));
        Assert.InRange(await store.GetModelLastUpdatedAsync("spam"), before, DateTime.UtcNow.AddSeconds(1));
        Assert.Null(await store.GetSpamModelAsync()); // placeholder bytes are stored, no model comes back (meant, notes §6)

        var sender = $"{Run}@sender.test";
        // Sender reputations are kept by sender address, with a run-tagged address here.
        Assert.True(await store.UpdateSenderReputationAsync(sender, new SenderReputation { SenderAddress = sender, Score = 0.25 }));
        Assert.Equal(0.25, (await store.GetSenderReputationsAsync())[sender].Score);
        // Behavioural analyses are kept by user id, here the run tag.
        Assert.True(await store.UpdateBehavioralAnalysisAsync(Run, new BehavioralAnalysis { UserId = Run, AnomalyScore = 0.9 }));
        Assert.Equal(0.9, (await store.GetBehavioralAnalysesAsync())[Run].AnomalyScore);
    }

    /// <summary>
    /// The input schema for LoadFromEnumerable: one float column named X, copied to Y by the
    /// transform.
    /// </summary>
    private class Row
    {
        public float X { get; set; }
    }
}
