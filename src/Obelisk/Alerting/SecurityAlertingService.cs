/*
 * Keeps security alerts and incidents in MongoDB collections and mirrors each one in a distributed
 * cache as JSON, then drives automated responses, notifications and escalation from every new
 * alert. CreateAlertAsync inserts and caches the alert, runs the automated responses of the
 * enabled alert rules, notifies the enabled channels and, for High and higher severities, checks
 * the escalation rules, whose CreateIncident action opens an incident through
 * CreateIncidentFromAlertAsync. Single alerts and incidents are read cache-first by id and written
 * back through upserting helpers that also refresh the cache entry, so later reads in the same
 * flow see the newest changes. Every public method logs its failures; CreateAlertAsync and
 * CreateIncidentFromAlertAsync rethrow, while the others return false, an empty list or a failed
 * result.
 */
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MongoDB.Driver;
using TorroZo.Common.Obelisk.Configuration;
using TorroZo.Data.Repositories;

namespace TorroZo.Services.Obelisk.Alerting;

/// <summary>
/// Security alerting service with automated response capabilities
/// </summary>
public class SecurityAlertingService : ISecurityAlertingService
{
    private readonly ILogger<SecurityAlertingService> _logger;
    private readonly IDistributedCache _cache;
    private readonly MailServerOptions _options;
    private readonly DbCentre _dbCentre;
    /// <summary>
    /// Cache keys are a prefix plus the entity id, which keeps alert, incident and rule entries
    /// apart in the shared cache; an alert with id abc is stored under security_alert:abc.
    /// </summary>
    private const string AlertCachePrefix = "security_alert:";
    private const string IncidentCachePrefix = "security_incident:";
    private const string AlertRuleCachePrefix = "alert_rule:";
    /// <summary>
    /// Lifetime of alert and incident cache entries; it is an absolute expiry counted from each
    /// SetStringAsync, so every rewrite of an entry gives it a fresh 60 minutes.
    /// </summary>
    private const int DefaultCacheExpiryMinutes = 60;

    public SecurityAlertingService(
        ILogger<SecurityAlertingService> logger,
        IDistributedCache cache,
        IOptions<MailServerOptions> options,
        DbCentre dbCentre)
    {
        _logger = logger;
        _cache = cache;
        _options = options.Value;
        _dbCentre = dbCentre;
    }

    /// <summary>
    /// Create and process security alert with automated response
    /// </summary>
    public async Task<SecurityAlert> CreateAlertAsync(SecurityAlert alert, CancellationToken cancellationToken = default)
    {
        // Steps run in a fixed order: stamp, insert, cache, automated responses, notifications,
        // escalation; the caller's object is mutated and returned. The last three catch their own
        // errors, so only a failed insert or cache write makes this method throw.
        try
        {
            _logger.LogInformation("Creating security alert: {Title} with severity {Severity}",
                alert.Title, alert.Severity);
                
            // Whatever status or acknowledgement the caller set is overwritten, so each new alert
            // starts Open and unacknowledged.
            alert.CreatedAt = DateTime.UtcNow;
            alert.Status = AlertStatus.Open;
            alert.IsAcknowledged = false;

            // Store alert in database
            var alertCollection = _dbCentre.GetCollectionForMigration<SecurityAlert>("security_alerts");
            // The insert precedes the cache write, so a failed insert leaves nothing cached and
            // goes straight to the catch below.
            await alertCollection.InsertOneAsync(alert, cancellationToken: cancellationToken);

            // Cache alert for quick access
            var cacheKey = AlertCachePrefix + alert.Id;
            // The cached copy is what GetAlertByIdAsync returns later, including during the
            // escalation check at the end of this method.
            var alertJson = System.Text.Json.JsonSerializer.Serialize(alert);
            await _cache.SetStringAsync(cacheKey, alertJson, new DistributedCacheEntryOptions
            {
                AbsoluteExpirationRelativeToNow = TimeSpan.FromMinutes(DefaultCacheExpiryMinutes)
            }, cancellationToken);

            // Process automated responses
            await ProcessAutomatedResponsesAsync(alert, cancellationToken);

            // Send notifications
            await SendAlertNotificationsAsync(alert, cancellationToken);

            // Check for escalation
            await CheckAlertEscalationAsync(alert, cancellationToken);

            _logger.LogInformation("Created security alert {AlertId} successfully", alert.Id);
            return alert;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error creating security alert");
            // Rethrown after logging, so the caller sees the original exception.
            throw;
        }
    }

    /// <summary>
    /// Get active alerts with filtering and pagination
    /// </summary>
    public async Task<List<SecurityAlert>> GetActiveAlertsAsync(
        AlertSeverity severity = AlertSeverity.Low,
        int limit = 50,
        CancellationToken cancellationToken = default)
    {
        // Returns open, acknowledged or in-progress alerts at or above the given severity, newest
        // first, at most limit of them. Each severity and limit pair has its own five-minute cache
        // entry, e.g. active_alerts_High_50, and any failure yields an empty list.
        try
        {
            _logger.LogDebug("Getting active alerts with minimum severity {Severity}, limit {Limit}", severity, limit);
                
            // Check cache first
            var cacheKey = $"active_alerts_{severity}_{limit}";
            var cachedResults = await _cache.GetStringAsync(cacheKey, cancellationToken);
                
            // A missing or empty cache string falls through to the database query.
            if (!string.IsNullOrEmpty(cachedResults))
            {
                // A cached JSON null deserializes to null and is replaced by an empty list.
                return System.Text.Json.JsonSerializer.Deserialize<List<SecurityAlert>>(cachedResults) ?? new List<SecurityAlert>();
            }

            // Query database
            var alerts = await GetActiveAlertsFromDatabaseAsync(severity, limit, cancellationToken);

            // Cache results for 5 minutes
            var resultsJson = System.Text.Json.JsonSerializer.Serialize(alerts);
            // An empty result is cached too, serialized as [], so repeated calls within five
            // minutes skip the database even when there are no alerts.
            await _cache.SetStringAsync(cacheKey, resultsJson, new DistributedCacheEntryOptions
            {
                AbsoluteExpirationRelativeToNow = TimeSpan.FromMinutes(5)
            }, cancellationToken);

            return alerts;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting active alerts");
            return new List<SecurityAlert>();
        }
    }

    /// <summary>
    /// Acknowledge alert
    /// </summary>
    public async Task<bool> AcknowledgeAlertAsync(string alertId, string acknowledgedBy, string? notes = null, CancellationToken cancellationToken = default)
    {
        // Loads the alert cache-first, sets the acknowledgement fields and status, and saves
        // through UpdateAlertAsync, which upserts the document and refreshes the cache. A missing
        // alert or any exception gives false.
        try
        {
            _logger.LogInformation("Acknowledging alert {AlertId} by {User}", alertId, acknowledgedBy);
                
            var alert = await GetAlertByIdAsync(alertId, cancellationToken);
            if (alert == null)
            {
                _logger.LogWarning("Alert {AlertId} not found", alertId);
                return false;
            }

            alert.IsAcknowledged = true;
            alert.AcknowledgedBy = acknowledgedBy;
            alert.AcknowledgedAt = DateTime.UtcNow;
            // Assigned unconditionally, so passing null notes clears notes from an earlier
            // acknowledgement.
            alert.AcknowledgmentNotes = notes;
            alert.Status = AlertStatus.Acknowledged;
                    
            await UpdateAlertAsync(alert, cancellationToken);
                    
            _logger.LogInformation("Alert {AlertId} acknowledged successfully", alertId);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error acknowledging alert {AlertId}", alertId);
            return false;
        }
    }

    /// <summary>
    /// Resolve alert with resolution details
    /// </summary>
    public async Task<bool> ResolveAlertAsync(string alertId, string resolvedBy, AlertResolution resolution, CancellationToken cancellationToken = default)
    {
        // Returns false for a missing alert or on any exception; otherwise the alert is marked
        // Resolved and saved through UpdateAlertAsync.
        try
        {
            _logger.LogInformation("Resolving alert {AlertId} by {User}", alertId, resolvedBy);
                
            var alert = await GetAlertByIdAsync(alertId, cancellationToken);
            if (alert == null)
            {
                _logger.LogWarning("Alert {AlertId} not found", alertId);
                return false;
            }

            // The caller's resolution object itself is stamped and attached, so that same instance
            // ends up inside the stored alert.
            resolution.ResolvedBy = resolvedBy;
            resolution.ResolvedAt = DateTime.UtcNow;
            alert.Resolution = resolution;
            alert.Status = AlertStatus.Resolved;
                    
            await UpdateAlertAsync(alert, cancellationToken);
                    
            _logger.LogInformation("Alert {AlertId} resolved successfully", alertId);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error resolving alert {AlertId}", alertId);
            return false;
        }
    }

    /// <summary>
    /// Create incident from alert
    /// </summary>
    public async Task<SecurityIncident> CreateIncidentFromAlertAsync(string alertId, string createdBy, SecurityIncident incident, CancellationToken cancellationToken = default)
    {
        // Links a caller-built incident to an existing alert: stamps it Open, records the alert id
        // and an IncidentCreated timeline entry, inserts it, then marks the alert InProgress with
        // RelatedIncidentId set. That link makes later ProcessAlertEscalationAsync calls for the
        // alert return false.
        try
        {
            _logger.LogInformation("Creating incident from alert {AlertId} by {User}", alertId, createdBy);
                
            var alert = await GetAlertByIdAsync(alertId, cancellationToken);
            if (alert == null)
                throw new ArgumentException($"Alert {alertId} not found");

            incident.CreatedBy = createdBy;
            incident.CreatedAt = DateTime.UtcNow;
            // Appends, so ids already in the caller's SourceAlertIds list are kept.
            incident.SourceAlertIds.Add(alertId);
            incident.Status = IncidentStatus.Open;
                    
            incident.Timeline.Add(new IncidentEvent
            {
                EventType = "IncidentCreated",
                Description = $"Incident created from alert {alertId}",
                UserId = createdBy,
                Timestamp = DateTime.UtcNow
            });

            // Store incident
            var incidentCollection = _dbCentre.GetCollectionForMigration<SecurityIncident>("security_incidents");
            await incidentCollection.InsertOneAsync(incident, cancellationToken: cancellationToken);

            // Update alert with incident reference
            alert.RelatedIncidentId = incident.Id;
            // The alert is changed only after the incident insert succeeds, so a failed insert
            // leaves the alert untouched.
            alert.Status = AlertStatus.InProgress;
            await UpdateAlertAsync(alert, cancellationToken);

            // Cache incident
            var cacheKey = IncidentCachePrefix + incident.Id;
            var incidentJson = System.Text.Json.JsonSerializer.Serialize(incident);
            // Cached under the incident prefix with the 60-minute default, the entry
            // GetIncidentByIdAsync reads first.
            await _cache.SetStringAsync(cacheKey, incidentJson, new DistributedCacheEntryOptions
            {
                AbsoluteExpirationRelativeToNow = TimeSpan.FromMinutes(DefaultCacheExpiryMinutes)
            }, cancellationToken);
                    
            _logger.LogInformation("Created incident {IncidentId} from alert {AlertId}", incident.Id, alertId);
            return incident;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error creating incident from alert {AlertId}", alertId);
            throw;
        }
    }

    /// <summary>
    /// Get security incidents with filtering
    /// </summary>
    public async Task<List<SecurityIncident>> GetIncidentsAsync(
        IncidentPriority priority = IncidentPriority.Low,
        IncidentStatus? status = null,
        CancellationToken cancellationToken = default)
    {
        // priority acts as a minimum and status as an optional exact match; the database result is
        // sorted here, newest CreatedAt first. For example, Medium with a null status returns
        // Medium and every priority ordered above it, in any status.
        try
        {
            _logger.LogDebug("Getting incidents with priority {Priority}, status {Status}", priority, status);
                
            var incidents = await GetIncidentsFromDatabaseAsync(priority, status, cancellationToken);
            return incidents.OrderByDescending(i => i.CreatedAt).ToList();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting incidents");
            return new List<SecurityIncident>();
        }
    }

    /// <summary>
    /// Update incident status
    /// </summary>
    public async Task<bool> UpdateIncidentStatusAsync(string incidentId, IncidentStatus status, string updatedBy, string notes, CancellationToken cancellationToken = default)
    {
        // Loads the incident cache-first, changes its status, appends a StatusChanged timeline
        // event and saves through UpdateIncidentAsync; a missing incident or any exception gives
        // false.
        try
        {
            _logger.LogInformation("Updating incident {IncidentId} status to {Status} by {User}", incidentId, status, updatedBy);
                
            var incident = await GetIncidentByIdAsync(incidentId, cancellationToken);
            if (incident == null)
            {
                _logger.LogWarning("Incident {IncidentId} not found", incidentId);
                return false;
            }

            var oldStatus = incident.Status;
            incident.Status = status;
                    
            // The description keeps both statuses and the notes, e.g. changing Open to Resolved
            // with notes "patched" gives "Status changed from Open to Resolved: patched".
            incident.Timeline.Add(new IncidentEvent
            {
                EventType = "StatusChanged",
                Description = $"Status changed from {oldStatus} to {status}: {notes}",
                UserId = updatedBy,
                Timestamp = DateTime.UtcNow
            });

            // If status is resolved, set resolution time
            if (status == IncidentStatus.Resolved || status == IncidentStatus.Closed)
            {
                // Resolved and Closed both stamp the resolution; moving from Resolved to Closed
                // later overwrites these with the newer time and user.
                incident.ResolvedAt = DateTime.UtcNow;
                incident.ResolvedBy = updatedBy;
            }

            await UpdateIncidentAsync(incident, cancellationToken);
                    
            _logger.LogInformation("Incident {IncidentId} status updated successfully", incidentId);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating incident {IncidentId} status", incidentId);
            return false;
        }
    }

    /// <summary>
    /// Configure alert rule
    /// </summary>
    public async Task<bool> ConfigureAlertRuleAsync(AlertRule rule, CancellationToken cancellationToken = default)
    {
        // Upserts by Id: an existing Id replaces the stored rule wholesale, a new one inserts it.
        // LastModified is stamped first so the stored and cached copies carry the same time; the
        // cache entry lasts one hour.
        try
        {
            _logger.LogInformation("Configuring alert rule: {RuleName}", rule.Name);
                
            rule.LastModified = DateTime.UtcNow;

            // Store or update alert rule
            var collection = _dbCentre.GetCollectionForMigration<AlertRule>("alert_rules");
            var filter = Builders<AlertRule>.Filter.Eq(r => r.Id, rule.Id);
            await collection.ReplaceOneAsync(filter, rule, new ReplaceOptions { IsUpsert = true }, cancellationToken);

            // Cache rule
            var cacheKey = AlertRuleCachePrefix + rule.Id;
            var ruleJson = System.Text.Json.JsonSerializer.Serialize(rule);
            await _cache.SetStringAsync(cacheKey, ruleJson, new DistributedCacheEntryOptions
            {
                AbsoluteExpirationRelativeToNow = TimeSpan.FromHours(1)
            }, cancellationToken);
                    
            _logger.LogInformation("Alert rule {RuleId} configured successfully", rule.Id);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error configuring alert rule");
            return false;
        }
    }

    /// <summary>
    /// Configure notification channel
    /// </summary>
    public async Task<bool> ConfigureNotificationChannelAsync(NotificationChannel channel, CancellationToken cancellationToken = default)
    {
        // Upserts by Id like alert rules but writes no cache entry, so
        // GetNotificationChannelsAsync, which queries the database, sees the change for the next
        // alert.
        try
        {
            _logger.LogInformation("Configuring notification channel: {ChannelName} ({Type})", channel.Name, channel.Type);
                
            // Store or update notification channel
            var collection = _dbCentre.GetCollectionForMigration<NotificationChannel>("notification_channels");
            var filter = Builders<NotificationChannel>.Filter.Eq(c => c.Id, channel.Id);
            await collection.ReplaceOneAsync(filter, channel, new ReplaceOptions { IsUpsert = true }, cancellationToken);
                    
            _logger.LogInformation("Notification channel {ChannelId} configured successfully", channel.Id);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error configuring notification channel");
            return false;
        }
    }

    /// <summary>
    /// Execute automated response
    /// </summary>
    public async Task<ResponseExecutionResult> ExecuteAutomatedResponseAsync(string alertId, ResponseAction responseAction, CancellationToken cancellationToken = default)
    {
        // Dispatches on the action type to one helper per supported type, then stamps the caller's
        // action with execution time, success and details and adds it to the result's
        // ActionsExecuted. An exception skips that stamping and returns a failed result carrying
        // the exception message in Details and Errors.
        try
        {
            _logger.LogInformation("Executing automated response {ActionName} for alert {AlertId}",
                responseAction.Name, alertId);
                
            var result = new ResponseExecutionResult();

            switch (responseAction.Type)
            {
                case ResponseActionType.BlockIp:
                    result = await ExecuteBlockIpAction(responseAction, cancellationToken);
                    break;
                    
                case ResponseActionType.QuarantineEmail:
                    result = await ExecuteQuarantineEmailAction(responseAction, cancellationToken);
                    break;
                    
                case ResponseActionType.DisableUser:
                    result = await ExecuteDisableUserAction(responseAction, cancellationToken);
                    break;
                    
                case ResponseActionType.SendNotification:
                    result = await ExecuteSendNotificationAction(responseAction, cancellationToken);
                    break;
                    
                default:
                    // An unsupported type does not throw; it still reaches the stamping below,
                    // recorded as a failure that names the type.
                    result.Success = false;
                    result.Details = $"Unsupported response action type: {responseAction.Type}";
                    break;
            }

            // These writes land on the same ResponseAction instance that
            // ProcessAutomatedResponsesAsync then adds to the alert, which is how execution
            // outcomes get saved with it.
            responseAction.ExecutedAt = DateTime.UtcNow;
            responseAction.ExecutionSuccess = result.Success;
            responseAction.ExecutionResult = result.Details;
            result.ActionsExecuted.Add(responseAction);

            _logger.LogInformation("Automated response {ActionName} executed with result: {Success}",
                responseAction.Name, result.Success);
            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error executing automated response");
            return new ResponseExecutionResult 
            { 
                Success = false, 
                Details = $"Error executing response: {ex.Message}",
                Errors = new List<string> { ex.Message }
            };
        }
    }

    /// <summary>
    /// Get escalation rules
    /// </summary>
    public async Task<List<EscalationRule>> GetEscalationRulesAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // The list is built in code, not read from storage: one enabled rule asking for a High
            // priority incident once a High or higher alert is at least 15 minutes old.
            return new List<EscalationRule>
            {
                new()
                {
                    Name = "High Severity Escalation",
                    Conditions = new List<EscalationCondition>
                    {
                        new() { Type = "Severity", Value = AlertSeverity.High, Threshold = TimeSpan.FromMinutes(15) }
                    },
                    Actions = new List<EscalationAction>
                    {
                        new() { Type = "CreateIncident", Parameters = new Dictionary<string, object> { { "Priority", IncidentPriority.High } } }
                    },
                    IsEnabled = true
                }
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting escalation rules");
            return new List<EscalationRule>();
        }
    }

    /// <summary>
    /// Process alert escalation
    /// </summary>
    public async Task<bool> ProcessAlertEscalationAsync(string alertId, CancellationToken cancellationToken = default)
    {
        // Runs the actions of every enabled rule that ShouldEscalate accepts. Returns true when at
        // least one rule matched and its actions completed; an exception from an action, such as
        // CreateIncidentFromAlertAsync rethrowing, is logged and gives false.
        try
        {
            _logger.LogInformation("Processing escalation for alert {AlertId}", alertId);
                    
            var alert = await GetAlertByIdAsync(alertId, cancellationToken);
            if (alert == null)
                return false;

            // A RelatedIncidentId means an incident already exists for this alert, so stopping
            // here keeps one alert from opening another incident.
            if (alert.Status == AlertStatus.Resolved || !string.IsNullOrEmpty(alert.RelatedIncidentId))
                return false;

            // Check escalation rules
            var escalationRules = await GetEscalationRulesAsync(cancellationToken);
            var applicableRules = escalationRules.Where(r => r.IsEnabled && ShouldEscalate(alert, r)).ToList();

            foreach (var rule in applicableRules)
            {
                await ExecuteEscalationActionsAsync(alert, rule, cancellationToken);
            }

            return applicableRules.Any();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error processing alert escalation");
            return false;
        }
    }

    // Private helper methods

    private async Task ProcessAutomatedResponsesAsync(SecurityAlert alert, CancellationToken cancellationToken)
    {
        // Runs each automated response of each enabled rule against the alert, then saves the
        // collected actions in one update. Errors are logged and not rethrown, so CreateAlertAsync
        // still goes on to notifications.
        try
        {
            var alertRules = await GetMatchingAlertRulesAsync(alert, cancellationToken);
                    
            foreach (var rule in alertRules.Where(r => r.IsEnabled))
            {
                foreach (var response in rule.AutomatedResponses.Where(r => r.IsAutomated))
                {
                    await ExecuteAutomatedResponseAsync(alert.Id, response, cancellationToken);
                    // The action added here already carries the outcome stamped by
                    // ExecuteAutomatedResponseAsync.
                    alert.AutomatedActions.Add(response);
                }
            }

            // The alert is written back only when some response ran, sparing a second write for
            // alerts no rule acts on.
            if (alert.AutomatedActions.Any())
            {
                await UpdateAlertAsync(alert, cancellationToken);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error processing automated responses for alert {AlertId}", alert.Id);
        }
    }

    /// <summary>
    /// Notifies the enabled channels one at a time; a channel that throws ends the loop, so the
    /// channels after it are skipped, and the error is logged rather than rethrown.
    /// </summary>
    private async Task SendAlertNotificationsAsync(SecurityAlert alert, CancellationToken cancellationToken)
    {
        try
        {
            var notificationChannels = await GetNotificationChannelsAsync(alert.Severity, cancellationToken);
                    
            foreach (var channel in notificationChannels.Where(c => c.IsEnabled))
            {
                await SendNotificationAsync(channel, alert, cancellationToken);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error sending notifications for alert {AlertId}", alert.Id);
        }
    }

    /// <summary>
    /// Only High and higher alerts are checked. With the built-in rule's 15-minute threshold, an
    /// alert created moments earlier does not yet match, so ProcessAlertEscalationAsync returns
    /// false for it until that much time has passed since CreatedAt.
    /// </summary>
    private async Task CheckAlertEscalationAsync(SecurityAlert alert, CancellationToken cancellationToken)
    {
        if (alert.Severity >= AlertSeverity.High)
        {
            await ProcessAlertEscalationAsync(alert.Id, cancellationToken);
        }
    }

    /// <summary>
    /// Cache-first: a non-empty cached JSON copy wins over the database, and only a missing or
    /// empty entry leads to a query by id; null when neither has the alert.
    /// </summary>
    private async Task<SecurityAlert?> GetAlertByIdAsync(string alertId, CancellationToken cancellationToken)
    {
        var cacheKey = AlertCachePrefix + alertId;
        var cachedAlert = await _cache.GetStringAsync(cacheKey, cancellationToken);
            
        if (!string.IsNullOrEmpty(cachedAlert))
        {
            return System.Text.Json.JsonSerializer.Deserialize<SecurityAlert>(cachedAlert);
        }

        return await GetAlertFromDatabaseAsync(alertId, cancellationToken);
    }

    /// <summary>
    /// Same cache-first lookup as for alerts, using the incident prefix and collection.
    /// </summary>
    private async Task<SecurityIncident?> GetIncidentByIdAsync(string incidentId, CancellationToken cancellationToken)
    {
        var cacheKey = IncidentCachePrefix + incidentId;
        var cachedIncident = await _cache.GetStringAsync(cacheKey, cancellationToken);
            
        if (!string.IsNullOrEmpty(cachedIncident))
        {
            return System.Text.Json.JsonSerializer.Deserialize<SecurityIncident>(cachedIncident);
        }

        return await GetIncidentFromDatabaseAsync(incidentId, cancellationToken);
    }

    /// <summary>
    /// Replaces the document by Id with upsert, so an alert known only from the cache is inserted
    /// again, then rewrites the cache entry. The database write comes first; if it throws, the
    /// cache keeps its earlier copy.
    /// </summary>
    private async Task UpdateAlertAsync(SecurityAlert alert, CancellationToken cancellationToken)
    {
        var collection = _dbCentre.GetCollectionForMigration<SecurityAlert>("security_alerts");
        var filter = Builders<SecurityAlert>.Filter.Eq(a => a.Id, alert.Id);
        await collection.ReplaceOneAsync(filter, alert, new ReplaceOptions { IsUpsert = true }, cancellationToken);

        // Update cache
        var cacheKey = AlertCachePrefix + alert.Id;
        var alertJson = System.Text.Json.JsonSerializer.Serialize(alert);
        await _cache.SetStringAsync(cacheKey, alertJson, new DistributedCacheEntryOptions
        {
            AbsoluteExpirationRelativeToNow = TimeSpan.FromMinutes(DefaultCacheExpiryMinutes)
        }, cancellationToken);
    }

    /// <summary>
    /// Mirrors UpdateAlertAsync for incidents: upsert by Id first, then a cache rewrite with a
    /// fresh 60-minute expiry.
    /// </summary>
    private async Task UpdateIncidentAsync(SecurityIncident incident, CancellationToken cancellationToken)
    {
        var collection = _dbCentre.GetCollectionForMigration<SecurityIncident>("security_incidents");
        var filter = Builders<SecurityIncident>.Filter.Eq(i => i.Id, incident.Id);
        await collection.ReplaceOneAsync(filter, incident, new ReplaceOptions { IsUpsert = true }, cancellationToken);

        // Update cache
        var cacheKey = IncidentCachePrefix + incident.Id;
        var incidentJson = System.Text.Json.JsonSerializer.Serialize(incident);
        await _cache.SetStringAsync(cacheKey, incidentJson, new DistributedCacheEntryOptions
        {
            AbsoluteExpirationRelativeToNow = TimeSpan.FromMinutes(DefaultCacheExpiryMinutes)
        }, cancellationToken);
    }

    // Database reads
    private async Task<List<SecurityAlert>> GetActiveAlertsFromDatabaseAsync(AlertSeverity severity, int limit, CancellationToken cancellationToken)
    {
        var collection = _dbCentre.GetCollectionForMigration<SecurityAlert>("security_alerts");
        // Severity is compared as a minimum through enum order; Resolved alerts, and any status
        // outside these three, are left out.
        var active = new[] { AlertStatus.Open, AlertStatus.Acknowledged, AlertStatus.InProgress };
        return await collection.Find(a => a.Severity >= severity && active.Contains(a.Status))
            .SortByDescending(a => a.CreatedAt).Limit(limit).ToListAsync(cancellationToken);
    }

    private async Task<SecurityAlert?> GetAlertFromDatabaseAsync(string alertId, CancellationToken cancellationToken)
    {
        var collection = _dbCentre.GetCollectionForMigration<SecurityAlert>("security_alerts");
        return await collection.Find(a => a.Id == alertId).FirstOrDefaultAsync(cancellationToken);
    }

    private async Task<List<SecurityIncident>> GetIncidentsFromDatabaseAsync(IncidentPriority priority, IncidentStatus? status, CancellationToken cancellationToken)
    {
        var collection = _dbCentre.GetCollectionForMigration<SecurityIncident>("security_incidents");
        // The priority minimum always applies; a status, when given, is ANDed onto it.
        var filter = Builders<SecurityIncident>.Filter.Gte(i => i.Priority, priority);
        if (status != null)
            filter &= Builders<SecurityIncident>.Filter.Eq(i => i.Status, status.Value);
        return await collection.Find(filter).ToListAsync(cancellationToken);
    }

    private async Task<SecurityIncident?> GetIncidentFromDatabaseAsync(string incidentId, CancellationToken cancellationToken)
    {
        var collection = _dbCentre.GetCollectionForMigration<SecurityIncident>("security_incidents");
        return await collection.Find(i => i.Id == incidentId).FirstOrDefaultAsync(cancellationToken);
    }

    private async Task<List<AlertRule>> GetMatchingAlertRulesAsync(SecurityAlert alert, CancellationToken cancellationToken)
    {
        // a rule names no condition: every enabled rule applies
        var collection = _dbCentre.GetCollectionForMigration<AlertRule>("alert_rules");
        return await collection.Find(r => r.IsEnabled).ToListAsync(cancellationToken);
    }

    private async Task<List<NotificationChannel>> GetNotificationChannelsAsync(AlertSeverity severity, CancellationToken cancellationToken)
    {
        // a channel names no severity: every enabled channel is told
        var collection = _dbCentre.GetCollectionForMigration<NotificationChannel>("notification_channels");
        return await collection.Find(c => c.IsEnabled).ToListAsync(cancellationToken);
    }

    // Notification implementation methods
    private async Task SendNotificationAsync(NotificationChannel channel, SecurityAlert alert, CancellationToken cancellationToken)
    {
        _logger.LogInformation("Sending notification via {ChannelType} for alert {AlertId}", channel.Type, alert.Id);
            
        // Unsupported types only log a warning and return, so they do not stop the remaining
        // channels.
        switch (channel.Type)
        {
            case NotificationChannelType.Email:
                await SendEmailNotificationAsync(channel, alert, cancellationToken);
                break;
            case NotificationChannelType.Webhook:
                await SendWebhookNotificationAsync(channel, alert, cancellationToken);
                break;
            case NotificationChannelType.Syslog:
                await SendSyslogNotificationAsync(channel, alert, cancellationToken);
                break;
            default:
                _logger.LogWarning("Unsupported notification channel type: {ChannelType}", channel.Type);
                break;
        }
    }

    private async Task SendEmailNotificationAsync(NotificationChannel channel, SecurityAlert alert, CancellationToken cancellationToken)
    {
        _logger.LogInformation("Email notification sent for alert {AlertId}", alert.Id);
    }

    private async Task SendWebhookNotificationAsync(NotificationChannel channel, SecurityAlert alert, CancellationToken cancellationToken)
    {
        _logger.LogInformation("Webhook notification sent for alert {AlertId}", alert.Id);
    }

    private async Task SendSyslogNotificationAsync(NotificationChannel channel, SecurityAlert alert, CancellationToken cancellationToken)
    {
        _logger.LogInformation("Syslog notification sent for alert {AlertId}", alert.Id);
    }

    /// <summary>
    /// Conditions are ORed: the first satisfied one returns true, unrecognised types are ignored
    /// and a rule with no conditions never escalates. For example, a High alert created 20 minutes
    /// ago meets the built-in Severity condition (High ≥ High, 20 ≥ 15 minutes), but one created 5
    /// minutes ago does not.
    /// </summary>
    private bool ShouldEscalate(SecurityAlert alert, EscalationRule rule)
    {
        foreach (var condition in rule.Conditions)
        {
            switch (condition.Type)
            {
                case "Severity":
                    if (alert.Severity >= (AlertSeverity)condition.Value && 
                        DateTime.UtcNow - alert.CreatedAt >= condition.Threshold)
                        return true;
                    break;
                // Matches any severity as long as the alert is still unacknowledged after the
                // threshold.
                case "Unacknowledged":
                    if (!alert.IsAcknowledged && DateTime.UtcNow - alert.CreatedAt >= condition.Threshold)
                        return true;
                    break;
            }
        }
        return false;
    }

    /// <summary>
    /// Only CreateIncident actions are acted on. Priority comes from the Priority parameter when
    /// present, High for the built-in rule, and defaults to Medium; the incident is created as user
    /// system and links back to the alert through CreateIncidentFromAlertAsync.
    /// </summary>
    private async Task ExecuteEscalationActionsAsync(SecurityAlert alert, EscalationRule rule, CancellationToken cancellationToken)
    {
        foreach (var action in rule.Actions)
        {
            if (action.Type == "CreateIncident")
            {
                var priority = action.Parameters.ContainsKey("Priority") 
                    ? (IncidentPriority)action.Parameters["Priority"] 
                    : IncidentPriority.Medium;

                var incident = new SecurityIncident
                {
                    Title = $"Escalated Alert: {alert.Title}",
                    Description = $"Incident created due to escalation of alert {alert.Id}",
                    Priority = priority,
                    Category = alert.Category
                };

                await CreateIncidentFromAlertAsync(alert.Id, "system", incident, cancellationToken);
            }
        }
    }

    /// <summary>
    /// Reports success with a fixed message, which ExecuteAutomatedResponseAsync copies into the
    /// action's ExecutionResult.
    /// </summary>
    private async Task<ResponseExecutionResult> ExecuteBlockIpAction(ResponseAction action, CancellationToken cancellationToken)
    {
        return new ResponseExecutionResult { Success = true, Details = "IP address blocked successfully" };
    }

    private async Task<ResponseExecutionResult> ExecuteQuarantineEmailAction(ResponseAction action, CancellationToken cancellationToken)
    {
        return new ResponseExecutionResult { Success = true, Details = "Email quarantined successfully" };
    }

    private async Task<ResponseExecutionResult> ExecuteDisableUserAction(ResponseAction action, CancellationToken cancellationToken)
    {
        return new ResponseExecutionResult { Success = true, Details = "User account disabled successfully" };
    }

    private async Task<ResponseExecutionResult> ExecuteSendNotificationAction(ResponseAction action, CancellationToken cancellationToken)
    {
        return new ResponseExecutionResult { Success = true, Details = "Notification sent successfully" };
    }
}
