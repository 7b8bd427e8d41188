/*
 * Integration tests that drive the Obelisk quarantine, security monitoring, alerting and
 * compliance services through a test host, and check the results both through the services and by
 * reading MongoDB documents directly. Each test gets a fresh host from InitializeAsync, which
 * first drops the collections these services write and removes the cache keys they read. Only
 * after that cleanup are the services resolved from the container. The shared time window
 * `_start`/`_end` is used for the queries and to name the cache keys that must be cleared.
 */
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.DependencyInjection;
using MongoDB.Driver;
using TorroZo.Common.Obelisk.Email;
using TorroZo.Common.Obelisk.Quarantine;
using TorroZo.Data.Repositories;
using TorroZo.Restme.MongoDb;
using TorroZo.Restme.MongoDb.DataTypes;
using TorroZo.Services.Obelisk.Alerting;
using TorroZo.Services.Obelisk.Compliance;
using TorroZo.Services.Obelisk.Monitoring;
using TorroZo.Services.Obelisk.Quarantine;
using TorroZo.Services.Obelisk.Security;
using Xunit;

namespace TorroZo.Services.Tests;

/// <summary>
/// Obelisk mail operations: quarantine (MongoDB), the security monitoring dashboard (events in the distributed cache),
/// alerting (alerts, incidents, rules, channels in MongoDB) and compliance reports with their scoring.
/// </summary>
[Collection("db")]
public class MailOperationsTests : IAsyncLifetime
{
    /// <summary>
    /// These collections are dropped by name and read back through `Collection&lt;T&gt;`. The
    /// quarantine and mailbox collections are added later from their entity types.
    /// </summary>
    private static readonly string[] Collections = { "security_alerts", "security_incidents", "alert_rules", "notification_channels", "report_schedules" };

    /// <summary>
    /// The host is assigned in InitializeAsync and disposed in DisposeAsync. `null!` only silences
    /// the nullability warning until then.
    /// </summary>
    private WebApplication _app = null!;
    private DbCentre _db = null!;
    /// <summary>
    /// xUnit builds a new instance for each test, so each test's window runs from one hour before
    /// construction to one hour after it. Events recorded during the test fall inside it.
    /// </summary>
    private readonly DateTime _start = DateTime.UtcNow.AddHours(-1);
    private readonly DateTime _end = DateTime.UtcNow.AddHours(1);

    /// <summary>
    /// Resolves from the built host on every call. GetRequiredService throws when a service is not
    /// registered, so a missing registration fails the test at once.
    /// </summary>
    private T Get<T>() where T : notnull => _app.Services.GetRequiredService<T>();
    private ISecurityMonitoringService Monitoring => Get<ISecurityMonitoringService>();
    private ISecurityAlertingService Alerting => Get<ISecurityAlertingService>();
    private IComplianceReportingService Compliance => Get<IComplianceReportingService>();
    /// <summary>
    /// Reads a collection by name without going through the services, so assertions see what was
    /// actually stored.
    /// </summary>
    private IMongoCollection<T> Collection<T>(string name) => _db.GetCollectionForMigration<T>(name);

    public async Task InitializeAsync()
    {
        // The host must exist before `Get` can resolve DbCentre or the cache below.
        _app = TestHost.Build();
        _db = Get<DbCentre>();
        // The two entity types get their collection names from MongoDbCentre.GetCollectionName and
        // are dropped together with the named collections.
        foreach (var name in Collections.Concat(new[] { typeof(QuarantineMessage), typeof(Mailbox) }.Select(MongoDbCentre.GetCollectionName)))
            await _db.Database.DropCollectionAsync(name);
        var cache = Get<IDistributedCache>();
        // These keys use the same minute-precision window format as the dashboard and metrics
        // keys. They are removed so a value left by an earlier run cannot be read in place of a
        // fresh one.
        var keys = new List<string> { "security_events", "security_health_score", "active_alerts_Low_50",
            $"security_dashboard:{_start:yyyyMMddHHmm}_{_end:yyyyMMddHHmm}", $"security_metrics:{_start:yyyyMMddHHmm}_{_end:yyyyMMddHHmm}" };
        // One compliance report key for each ComplianceReportType value, with a day-precision
        // window. For example, the Security key becomes `compliance_report:Security_<start
        // day>_<end day>`.
        keys.AddRange(Enum.GetValues<ComplianceReportType>().Select(t => $"compliance_report:{t}_{_start:yyyyMMdd}_{_end:yyyyMMdd}"));
        foreach (var key in keys)
            await cache.RemoveAsync(key);
    }

    public async Task DisposeAsync() => await _app.DisposeAsync();

    /// <summary>
    /// Every event's Description is its type, and severity defaults to Low. Only the monitoring
    /// counters and rates read from these events are asserted.
    /// </summary>
    private Task Record(string type, SecurityEventSeverity severity = SecurityEventSeverity.Low, string? ip = null, string? protocol = null,
        string? action = null, bool attention = false) =>
        Monitoring.RecordSecurityEventAsync(new SecurityEvent { EventType = type, Severity = severity, SourceIp = ip, Protocol = protocol,
            ActionTaken = action, RequiresAttention = attention, Description = type });

    private async Task<DbObjectId> Mailbox(long ownerId)
    {
        var mailbox = await _db.GetQuery<Mailbox>().InsertOneAsync(new Mailbox { UserId = ownerId, EmailAddress = $"u{ownerId}@obelisk.test", IsActive = true });
        return mailbox.Id;
    }

    // ---------- quarantine ----------

    [Fact]
    public async Task Quarantine_holds_a_message_for_its_owner_until_released_or_deleted()
    {
        var quarantine = Get<QuarantineService>();
        // The message points at the mailbox, not at the user. The quarantine entry is later found
        // by owner 77.
        var message = new EmailMessage { Id = DbObjectId.NewId(), MailboxId = await Mailbox(77), Subject = "Win now", FromAddress = "spam@bad.test", MessageId = "<q1@bad.test>" };

        Assert.True(await quarantine.QuarantineMessageAsync(message, "Spam score 12"));
        var item = Assert.Single(await quarantine.GetQuarantinedMessagesAsync(77));
        Assert.Equal(("Win now", "spam@bad.test", "Spam score 12", message.Id), (item.EmailSubject, item.EmailFromAddress, item.Reason, item.EmailMessageId));
        // Expiry is expected 30 days after QuarantinedAt, with one second of tolerance either way.
        Assert.InRange(item.ExpiresAt - item.QuarantinedAt, TimeSpan.FromDays(30) - TimeSpan.FromSeconds(1), TimeSpan.FromDays(30) + TimeSpan.FromSeconds(1));
        // The service API takes `long` ids, so the id's string form is parsed. This relies on
        // DbObjectId printing as digits.
        var id = long.Parse(item.Id.ToString());
        Assert.Equal(item.Id, (await quarantine.GetQuarantinedMessageAsync(id))!.Id);

        Assert.True(await quarantine.ReleaseMessageAsync(id, 77));
        // Release keeps the record but marks it inactive. The next line shows that inactive
        // records are left out of the owner's list.
        Assert.False((await quarantine.GetQuarantinedMessageAsync(id))!.IsActive);
        Assert.Empty(await quarantine.GetQuarantinedMessagesAsync(77));

        // A released item can still be deleted; afterwards the lookup returns null.
        Assert.True(await quarantine.DeleteQuarantinedMessageAsync(id, 77));
        Assert.Null(await quarantine.GetQuarantinedMessageAsync(id));
    }

    [Fact]
    public async Task Quarantine_belongs_to_the_mailbox_owner_and_hides_expired_or_released_items()
    {
        var quarantine = Get<QuarantineService>();
        var mailboxId = await Mailbox(900005);
        await quarantine.QuarantineMessageAsync(new EmailMessage { Id = DbObjectId.NewId(), MailboxId = mailboxId, Subject = "a", FromAddress = "x@y.test" }, "spam");
        var id = long.Parse(Assert.Single(await quarantine.GetQuarantinedMessagesAsync(900005)).Id.ToString());

        // The mailbox id parsed as a number must not match any owner, so listing by it returns
        // nothing.
        Assert.Empty(await quarantine.GetQuarantinedMessagesAsync(long.Parse(mailboxId.ToString()))); // the owner, not the mailbox id
        // Owner 900006 does not own the item, so both release and delete are refused.
        Assert.False(await quarantine.ReleaseMessageAsync(id, 900006));
        Assert.False(await quarantine.DeleteQuarantinedMessageAsync(id, 900006));
        Assert.True(await quarantine.ReleaseMessageAsync(id, 900005));
        // A second release of an already released item returns false.
        Assert.False(await quarantine.ReleaseMessageAsync(id, 900005));

        // expired items are not listed
        await _db.GetQuery<QuarantineMessage>().InsertOneAsync(new QuarantineMessage { UserId = 900005, IsActive = true, Reason = "old",
            QuarantinedAt = DateTime.UtcNow.AddDays(-31), ExpiresAt = DateTime.UtcNow.AddDays(-1) });
        // The item released above and the one that expired yesterday are both hidden, leaving the
        // list empty.
        Assert.Empty(await quarantine.GetQuarantinedMessagesAsync(900005));
    }

    // ---------- monitoring ----------

    [Fact]
    public async Task Security_dashboard_is_built_from_recorded_events()
    {
        await Record("Connection", ip: "10.0.0.1", protocol: "SMTP");
        await Record("SPF_Pass");
        await Record("DKIM_Fail");
        await Record("AuthenticationSuccess");
        await Record("RateLimitViolation", SecurityEventSeverity.Medium, "10.0.0.2", "IMAP");
        await Record("VirusDetected", SecurityEventSeverity.Critical, "10.0.0.3", "SMTP", "Message blocked", attention: true);

        var dashboard = await Monitoring.GetSecurityDashboardAsync(new TimeRange { StartTime = _start, EndTime = _end });

        Assert.Equal((1L, 1L, 1L, 1L), (dashboard.RealTimeMetrics.TotalConnections, dashboard.RealTimeMetrics.SuccessfulAuthentications,
            dashboard.RealTimeMetrics.RateLimitedConnections, dashboard.RealTimeMetrics.VirusDetections));
        // Only the Medium and Critical events appear, expected in reverse recording order. The
        // four Low events are absent.
        Assert.Equal(new[] { "VirusDetected", "RateLimitViolation" }, dashboard.RecentEvents.Select(e => e.EventType));
        Assert.Equal((1, 1), (dashboard.ThreatDetection.TotalThreatsDetected, dashboard.ThreatDetection.ThreatsBlocked));
        Assert.Equal(1, dashboard.ConnectionMonitoring.ActiveConnectionsByProtocol["SMTP"]);
        // Three authentication results are counted (SPF_Pass, DKIM_Fail, AuthenticationSuccess),
        // so the rate is 2/3, about 0.667.
        Assert.Equal(2.0 / 3, dashboard.EmailAuthentication.AuthenticationPassRate, 3); // SPF_Pass and AuthenticationSuccess pass
        Assert.Equal(1, dashboard.EmailAuthentication.DkimResults["Fail"]);
        Assert.Equal("10.0.0.2", Assert.Single(dashboard.RateLimiting.TopRateLimitedIps).IpAddress);
        Assert.Equal("10.0.0.3", Assert.Single(dashboard.TopThreatSources).Source);
        // authentication 67 (1 of 3 failed), threats 60 (one critical), rate limiting 100 → 0.4*67 + 0.4*60 + 0.2*100 = 71
        Assert.Equal((71, ThreatLevel.Moderate, 1), (dashboard.SecurityHealthScore, dashboard.CurrentThreatLevel, dashboard.ActiveAlertsCount));
    }

    // ---------- alerting ----------

    [Fact]
    public async Task Alerts_incidents_rules_and_channels_are_stored()
    {
        var rule = new AlertRule { Name = "Block virus senders", AutomatedResponses = { new ResponseAction { Name = "block", Type = ResponseActionType.BlockIp, IsAutomated = true } } };
        Assert.True(await Alerting.ConfigureAlertRuleAsync(rule));
        rule.Name = "Block virus senders (edited)";
        // Saving the same rule object again must update it. The count of 2 below, with the second
        // rule, shows no duplicate was inserted.
        Assert.True(await Alerting.ConfigureAlertRuleAsync(rule));
        Assert.True(await Alerting.ConfigureAlertRuleAsync(new AlertRule { Name = "Second" }));
        Assert.True(await Alerting.ConfigureNotificationChannelAsync(new NotificationChannel { Name = "ops", Type = NotificationChannelType.Webhook }));
        Assert.Equal(2, await Collection<AlertRule>("alert_rules").CountDocumentsAsync(_ => true));
        Assert.Equal("Block virus senders (edited)", (await Collection<AlertRule>("alert_rules").Find(r => r.Id == rule.Id).SingleAsync()).Name);
        Assert.Equal(1, await Collection<NotificationChannel>("notification_channels").CountDocumentsAsync(_ => true));

        var alert = await Alerting.CreateAlertAsync(new SecurityAlert { Title = "Virus burst", Category = "Malware", Severity = AlertSeverity.High });
        Assert.Equal("block", Assert.Single(alert.AutomatedActions).Name); // the stored enabled rules' automated responses ran
        var alerts = Collection<SecurityAlert>("security_alerts");
        Assert.Equal(AlertStatus.Open, (await alerts.Find(a => a.Id == alert.Id).SingleAsync()).Status);
        // The new alert must be the only active one.
        Assert.Equal(alert.Id, Assert.Single(await Alerting.GetActiveAlertsAsync()).Id);
        await Get<IDistributedCache>().RemoveAsync("security_alert:" + alert.Id); // read back from the store once out of the cache
        Assert.False(await Alerting.ProcessAlertEscalationAsync(alert.Id)); // the 15-minute escalation rule needs an older alert
        // A single escalation rule is expected, named "High Severity Escalation".
        Assert.Equal("High Severity Escalation", Assert.Single(await Alerting.GetEscalationRulesAsync()).Name);

        Assert.True(await Alerting.AcknowledgeAlertAsync(alert.Id, "ops1", "looking"));
        var acked = await alerts.Find(a => a.Id == alert.Id).SingleAsync();
        Assert.Equal(("ops1", AlertStatus.Acknowledged), (acked.AcknowledgedBy, acked.Status));
        Assert.True(await Alerting.ResolveAlertAsync(alert.Id, "ops2", new AlertResolution { Type = ResolutionType.Resolved }));
        Assert.Equal("ops2", (await alerts.Find(a => a.Id == alert.Id).SingleAsync()).Resolution!.ResolvedBy);
        // An unknown alert id gives false rather than an exception.
        Assert.False(await Alerting.AcknowledgeAlertAsync("missing", "ops1"));

        var incident = await Alerting.CreateIncidentFromAlertAsync(alert.Id, "ops1", new SecurityIncident { Title = "Virus outbreak", Priority = IncidentPriority.High });
        Assert.Equal(incident.Id, (await alerts.Find(a => a.Id == alert.Id).SingleAsync()).RelatedIncidentId);
        // Evicting the cached incident makes the status update work from the stored document.
        await Get<IDistributedCache>().RemoveAsync("security_incident:" + incident.Id);
        Assert.True(await Alerting.UpdateIncidentStatusAsync(incident.Id, IncidentStatus.Resolved, "ops2", "cleaned"));
        var stored = await Collection<SecurityIncident>("security_incidents").Find(i => i.Id == incident.Id).SingleAsync();
        // After the create and resolve steps, the stored incident holds two timeline entries, the
        // resolver and exactly one source alert.
        Assert.Equal((IncidentStatus.Resolved, "ops2", 2, alert.Id), (stored.Status, stored.ResolvedBy, stored.Timeline.Count, Assert.Single(stored.SourceAlertIds)));
        Assert.Equal(incident.Id, Assert.Single(await Alerting.GetIncidentsAsync(IncidentPriority.High, IncidentStatus.Resolved)).Id);
        // Filtering by another priority, or by Open status alone, must exclude the resolved High
        // incident.
        Assert.Empty(await Alerting.GetIncidentsAsync(IncidentPriority.Critical));
        Assert.Empty(await Alerting.GetIncidentsAsync(status: IncidentStatus.Open));
    }

    [Fact]
    public async Task Automated_responses_run_known_actions_only()
    {
        var done = await Alerting.ExecuteAutomatedResponseAsync("a1", new ResponseAction { Name = "block", Type = ResponseActionType.BlockIp });
        Assert.True(done.Success);
        Assert.True(Assert.Single(done.ActionsExecuted).ExecutionSuccess);
        // RunScript is refused: Success is false and Details names it Unsupported. BlockIp above
        // ran and reported its single action as successful.
        var refused = await Alerting.ExecuteAutomatedResponseAsync("a1", new ResponseAction { Name = "script", Type = ResponseActionType.RunScript });
        Assert.False(refused.Success);
        Assert.Contains("Unsupported", refused.Details);
    }

    // ---------- compliance ----------

    [Fact]
    public async Task Compliance_reports_of_each_type_score_only_their_sections()
    {
        // Two passing authentication events give an authentication pass rate of 1.
        await Record("SPF_Pass");
        await Record("DKIM_Pass");

        var scores = new Dictionary<ComplianceReportType, (double, ComplianceStatus)>();
        foreach (var type in Enum.GetValues<ComplianceReportType>())
        {
            var report = await Compliance.GenerateComplianceReportAsync(type, _start, _end);
            // Rounding to two places lets 91.666… compare equal to 91.67.
            scores[type] = (Math.Round(report.ComplianceScore, 2), report.Status);
            Assert.Empty(report.Violations); // the store has none, and none is made up
        }

        Assert.Equal((100, ComplianceStatus.Compliant), scores[ComplianceReportType.Security]);        // security metrics: nothing failed
        Assert.Equal((91.67, ComplianceStatus.Compliant), scores[ComplianceReportType.DataProtection]); // (95+88+92)/3
        // 82.5 is PartiallyCompliant while 90.39 is Compliant, so for these cases the Compliant
        // boundary lies above 82.5 and at or below 90.39.
        Assert.Equal((82.5, ComplianceStatus.PartiallyCompliant), scores[ComplianceReportType.AccessControl]);
        // The same formula as the email security test, with the rate at 100: (100*3 + 90 + 95) / 5
        // = 485 / 5 = 97.
        Assert.Equal((97, ComplianceStatus.Compliant), scores[ComplianceReportType.EmailSecurity]);     // pass rate 1 → 100 %
        Assert.Equal((90.39, ComplianceStatus.Compliant), scores[ComplianceReportType.Comprehensive]);
        // Custom reports are expected at 100 and Compliant with the same two events.
        Assert.Equal((100, ComplianceStatus.Compliant), scores[ComplianceReportType.Custom]);
    }

    [Fact]
    public async Task Security_report_scores_the_security_metrics_it_gathers()
    {
        // One success and one failure give a 50 % authentication pass rate.
        await Record("AuthenticationSuccess");
        await Record("AuthenticationFailure");

        var report = await Compliance.GenerateComplianceReportAsync(ComplianceReportType.Security, _start, _end);

        // authentication 50 %, no threats, nothing blocked: 0.4*50 + 0.4*100 + 0.2*100 = 80
        Assert.Equal((80, ComplianceStatus.PartiallyCompliant), (Math.Round(report.ComplianceScore, 2), report.Status));
        // A Security report's score must be exactly its SecurityMetrics overall score.
        Assert.Equal(report.SecurityMetrics.OverallScore, report.ComplianceScore);
    }

    [Fact]
    public async Task Email_security_score_takes_the_authentication_pass_rate_as_a_percentage()
    {
        // One pass and one fail give a pass rate of 0.5, so the SPF rate is expected as 50
        // percent, not 0.5.
        await Record("SPF_Pass");
        await Record("DKIM_Fail");

        var report = await Compliance.GenerateComplianceReportAsync(ComplianceReportType.EmailSecurity, _start, _end);

        Assert.Equal(50, report.EmailSecurity!.SpfComplianceRate, 3);
        // (150 + 90 + 95) / 5 = 67, which must fall into NonCompliant.
        Assert.Equal((50 * 3 + 90 + 95) / 5.0, report.ComplianceScore, 3);
        Assert.Equal(ComplianceStatus.NonCompliant, report.Status);
        // An EmailSecurity report leaves the data protection and access control sections null.
        Assert.Null(report.DataProtection);
        Assert.Null(report.AccessControl);
    }

    [Fact]
    public async Task Audit_retention_metrics_export_and_schedule()
    {
        var audit = await Compliance.GenerateAuditTrailAsync(null!, _start, _end);
        // The per-type counts must add up to the total, whatever the store holds.
        Assert.Equal(audit.TotalEvents, audit.EventsByType.Values.Sum());
        var retention = await Compliance.GenerateDataRetentionReportAsync();
        // Every active policy has exactly one compliance entry, and there are no entries for other
        // policies.
        Assert.Equal(retention.ActivePolicies.Select(p => p.Id).OrderBy(x => x), retention.ComplianceByPolicy.Keys.OrderBy(x => x));

        var metrics = await Compliance.GetComplianceMetricsAsync(_start, _end);
        Assert.Equal((0, 0), (metrics.ActiveViolations, metrics.ResolvedViolations)); // no made-up violation

        var report = await Compliance.GenerateComplianceReportAsync(ComplianceReportType.DataProtection, _start, _end);
        // The JSON export must contain the report id. The CSV export must begin with a "Report ID"
        // row carrying it.
        Assert.Contains(report.Id, Encoding.UTF8.GetString(await Compliance.ExportReportAsync(report, ExportFormat.Json)));
        Assert.StartsWith("Report ID," + report.Id, Encoding.UTF8.GetString(await Compliance.ExportReportAsync(report, ExportFormat.Csv)));

        var schedule = new ReportSchedule { Name = "weekly", Frequency = ScheduleFrequency.Weekly, ReportType = ComplianceReportType.Comprehensive };
        Assert.True(await Compliance.ScheduleReportAsync(schedule));
        // A schedule with no ReportType set is accepted as well.
        Assert.True(await Compliance.ScheduleReportAsync(new ReportSchedule { Name = "daily", Frequency = ScheduleFrequency.Daily }));
        var stored = await Collection<ReportSchedule>("report_schedules").Find(r => r.Id == schedule.Id).SingleAsync();
        // A weekly schedule's next run is expected within the minute before seven days from now.
        Assert.InRange(stored.NextExecution, DateTime.UtcNow.AddDays(7).AddMinutes(-1), DateTime.UtcNow.AddDays(7));
    }
}
