/*
 * Runs the mail security and e-mail analytics services against MongoDB through a host built for
 * each test. Each test drops the threat-event and metric-event collections first, so any count it
 * asserts covers only what that test wrote. Two factory methods build a message full of warning
 * signs and a harmless one. Security analysis returns a verdict and also stores one threat event
 * per detected threat; the policy step takes that verdict as input, so analysis must run first.
 * The analytics tests write events and read them back through dashboard, security-metric and trend
 * queries.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using TorroZo.Common.Obelisk.Email;
using TorroZo.Common.Obelisk.Models;
using TorroZo.Data.Repositories;
using TorroZo.Restme.MongoDb;
using TorroZo.Restme.MongoDb.DataTypes;
using TorroZo.Services.Obelisk.Analytics;
using TorroZo.Services.Obelisk.Security;
using Xunit;

namespace TorroZo.Services.Tests;

/// <summary>
/// Obelisk mail threats: the advanced security verdict on a message (phishing, malware, authentication, content, reputation,
/// policy), threats recorded through the e-mail analytics service into MongoDB, and the analytics dashboard counters.
/// </summary>
[Collection("db")]
public class MailThreatTests : IAsyncLifetime
{
    /// <summary>
    /// Assigned in InitializeAsync, which xUnit runs before each test, so the null-forgiving
    /// initialiser is never read.
    /// </summary>
    private WebApplication _app = null!;
    private DbCentre _db = null!;

    /// <summary>
    /// Resolves from the host's root provider and throws if the type is not registered, so a
    /// missing registration fails the test at once.
    /// </summary>
    private T Get<T>() where T : notnull => _app.Services.GetRequiredService<T>();
    private IAdvancedEmailSecurityService Security => Get<IAdvancedEmailSecurityService>();
    private IEmailAnalyticsService Analytics => Get<IEmailAnalyticsService>();

    public async Task InitializeAsync()
    {
        // xUnit creates a new class instance per test, so every test gets its own host and
        // disposes it in DisposeAsync.
        _app = TestHost.Build();
        _db = Get<DbCentre>();
        // Tests in the same xUnit collection ("db") never run in parallel, so dropping shared
        // collections here cannot disturb another test mid-run.
        foreach (var type in new[] { typeof(SecurityThreatEvent), typeof(EmailMetricEvent) })
            await _db.Database.DropCollectionAsync(MongoDbCentre.GetCollectionName(type));
    }

    public async Task DisposeAsync() => await _app.DisposeAsync();

    /// <summary>
    /// Carries every signal the first test asserts on: a shortened link, a lookalike bank domain,
    /// urgent wording and an executable attachment with a storage key.
    /// </summary>
    private static EmailMessage Phishing() => new()
    {
        Id = DbObjectId.NewId(),
        FromAddress = "alerts@suspicious-bank.com",
        BodyText = "URGENT: your account is suspended. Verify and confirm at http://bit.ly/abc123 or http://fake-bank.net/login - act now",
        Attachments = { new EmailAttachment { FileName = "invoice.exe", Size = 2048, S3Key = "att/1" } }
    };

    /// <summary>
    /// Ordinary sender, neutral text and a PDF attachment, so no phishing or malware rule fires and
    /// the risk score stays at 0.
    /// </summary>
    private static EmailMessage Clean() => new()
    {
        Id = DbObjectId.NewId(),
        FromAddress = "alice@company.com",
        BodyText = "Hi Bob, the minutes of the meeting are attached.",
        Attachments = { new EmailAttachment { FileName = "minutes.pdf", Size = 4096 } }
    };

    [Fact]
    public async Task PhishingMessage_IsFlagged_ThreatsStored_AndBlocked()
    {
        var email = Phishing();
        // Besides returning the verdict, this call persists the detected threats, which is why the
        // query further down finds them without any explicit record call.
        var result = await Security.AnalyzeEmailSecurityAsync(email);

        Assert.True(result.PhishingResult.IsPhishing);
        Assert.Equal(1.0, result.PhishingResult.PhishingScore);
        // Compared as a sequence, so the analysis must emit the indicators in exactly this order.
        Assert.Equal(new[] { "SuspiciousUrl", "KnownPhishingDomain", "SuspiciousKeywords", "UrgencyTactics" },
            result.PhishingResult.Indicators.Select(i => i.Type));
        Assert.True(result.MalwareResult.HasMalware);
        // Only the executable is flagged; Assert.Single fails if any other attachment were listed.
        var attachment = Assert.Single(result.MalwareResult.SuspiciousAttachments);
        Assert.NotEqual(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData([])), attachment.Hash); // not the empty array
        Assert.False(result.AuthenticationResult.IsAuthentic);
        Assert.False(result.SenderReputation.IsTrusted);
        // 1.0*0.3 phishing + 0.8*0.3 malware + 0.6*0.2 auth + 0.5*0.1 content + 0.5*0.1 reputation
        Assert.Equal(0.76, result.OverallRiskScore, 3);
        // The 0.76 weighted score lands in the High band; it does not reach Critical.
        Assert.Equal(SecurityThreatLevel.High, result.ThreatLevel);
        Assert.Equal(new[] { (ThreatType.Phishing, ThreatSeverity.High), (ThreatType.Malware, ThreatSeverity.Critical) },
            result.DetectedThreats.Select(t => (t.Type, t.Severity)));

        var stored = await _db.GetQuery<SecurityThreatEvent>().Where(t => t.EmailId == email.Id).ToListAsync();
        // One stored event per detected threat, phishing and malware, each marked as blocked.
        Assert.Equal(2, stored.Count);
        Assert.All(stored, t => Assert.True(t.WasBlocked));

        // Policies are chosen from the earlier verdict; the malware finding wins, so only the
        // anti-malware policy is listed even though phishing was found too.
        var policy = await Security.ApplySecurityPoliciesAsync(email, result);
        Assert.Equal(EmailDisposition.Block, policy.Disposition); // it carries malware
        Assert.True(policy.RequiresBlocking);
        Assert.Equal(new[] { "AntiMalwarePolicy" }, policy.AppliedPolicies);
    }

    [Fact]
    public async Task CleanMessage_IsLowRisk_AndAllowed()
    {
        var email = Clean();
        var result = await Security.AnalyzeEmailSecurityAsync(email);

        Assert.Equal(0, result.OverallRiskScore);
        Assert.Equal(SecurityThreatLevel.Low, result.ThreatLevel);
        Assert.Empty(result.DetectedThreats);
        Assert.Equal(EmailDisposition.Allow, (await Security.ApplySecurityPoliciesAsync(email, result)).Disposition);
        // Counted over the whole collection, which was dropped in InitializeAsync, so 0 proves the
        // clean analysis wrote nothing.
        Assert.Equal(0, await _db.GetQuery<SecurityThreatEvent>().CountAsync());
    }

    [Fact]
    public async Task RecordSecurityThreat_StoresIt()
    {
        var emailId = DbObjectId.NewId();
        // Records a threat directly, without any analysis, and checks that every field survives
        // the round trip through MongoDB.
        await Security.RecordSecurityThreatAsync(new SecurityThreatEvent
        {
            ThreatType = ThreatType.Malware, Severity = ThreatSeverity.Critical, Description = "EICAR in attachment",
            EmailId = emailId, SourceIp = "203.0.113.9", WasBlocked = true, DetectionMethod = "test"
        });

        var stored = Assert.Single(await _db.GetQuery<SecurityThreatEvent>().ToListAsync());
        Assert.Equal((ThreatType.Malware, ThreatSeverity.Critical, "EICAR in attachment", "203.0.113.9"),
            (stored.ThreatType, stored.Severity, stored.Description, stored.SourceIp));
        Assert.Equal(emailId, stored.EmailId);
        Assert.True(stored.WasBlocked);
    }

    [Fact]
    public async Task Authentication_SpfFailsOnlyForSuspiciousSender_DkimDmarcFixedPass()
    {
        // The DKIM and DMARC results are the same for both senders; only SPF depends on the
        // sender.
        var clean = await Security.ValidateEmailAuthenticationAsync(Clean());
        Assert.True(clean.SpfResult.IsValid);
        Assert.Equal("v=spf1 include:_spf.example.com ~all", clean.SpfResult.SpfRecord);
        Assert.True(clean.DkimResult.IsPass);
        Assert.Equal(("default", "example.com"), (clean.DkimResult.Selector, clean.DkimResult.Domain));
        Assert.True(clean.DmarcResult.IsPass);
        Assert.Equal(DmarcPolicy.Quarantine, clean.DmarcResult.Policy);
        Assert.Equal(100, clean.AuthenticityScore, 3);
        Assert.True(clean.IsAuthentic);

        // SPF fails for the suspicious sender while DKIM and DMARC still pass, so the score drops
        // from 100 to 70, a 30-point SPF weight. That is below the authenticity threshold.
        var suspicious = await Security.ValidateEmailAuthenticationAsync(Phishing());
        Assert.Equal(SpfResultType.Fail, suspicious.SpfResult.Result);
        Assert.Equal(70, suspicious.AuthenticityScore, 3);
        Assert.False(suspicious.IsAuthentic);
    }

    [Fact]
    public async Task Analytics_DashboardCountsRecordedMetricsAndThreats()
    {
        // Only the Inbound event counts as e-mail for today; the Spam event goes to the spam
        // counter, and with no virus event that counter stays 0.
        await Analytics.RecordEmailMetricAsync(new EmailMetricEvent { EventType = EmailMetricEventType.Inbound, Size = 1000 });
        await Analytics.RecordEmailMetricAsync(new EmailMetricEvent { EventType = EmailMetricEventType.Spam });
        await Analytics.RecordSecurityThreatAsync(new SecurityThreatEvent { ThreatType = ThreatType.Phishing, Severity = ThreatSeverity.High });

        var dashboard = await Analytics.GetDashboardMetricsAsync();
        Assert.Equal((1, 1, 0, 1), (dashboard.TodayEmailCount, dashboard.TodaySpamCount, dashboard.TodayVirusCount, dashboard.TodayThreatCount));
        // Asks for today's UTC date, the day the phishing threat above was recorded.
        Assert.Equal(1, (await Analytics.GetSecurityMetricsAsync(DateTime.UtcNow.Date)).PhishingCount);
        Assert.Equal(2, await _db.GetQuery<EmailMetricEvent>().CountAsync());
        Assert.Equal(1, await _db.GetQuery<SecurityThreatEvent>().CountAsync());
    }

    [Theory]
    [InlineData(TrendGranularity.Hour, 49)]
    [InlineData(TrendGranularity.Day, 3)]
    [InlineData(TrendGranularity.Week, 1)]
    [InlineData(TrendGranularity.Month, 1)]
    public async Task Analytics_TrendsHaveOneBucketPerStepOfTheGranularity(TrendGranularity granularity, int buckets)
    {
        var start = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        // Over an empty collection, buckets are still produced for every step of the two-day
        // range. Hour gives 48 steps plus the end point, 49 buckets; Day gives 3; Week and Month
        // fit in one.
        var trends = await Analytics.GetEmailVolumeTrendsAsync(start, start.AddDays(2), granularity);
        var report = await Analytics.GenerateAnalyticsReportAsync(start, start.AddDays(2), "shop.test");

        Assert.Equal(buckets, trends.Count);
        // The first bucket starts exactly at the requested start, not at a rounded boundary.
        Assert.Equal(start, trends[0].Timestamp);
        Assert.Equal((start, start.AddDays(2), "shop.test"), (report.StartDate, report.EndDate, report.Domain));
    }
}
