/*
 * Scores an email by running a classic engine and an AI engine side by side, merging their outputs
 * into one weighted score and classification, then deciding whether to allow, quarantine or block
 * it. ScanEmailAsync drives the flow: both engine calls run in parallel and write into one shared
 * result object, after which CombineResults, DetermineRecommendedAction and the whitelist and
 * blacklist checks run in that order, each reading what the previous step stored. The protection
 * level in the options picks the weights and thresholds used throughout. The other methods train
 * or refresh the engines and keep spam rules, whitelist and blacklist entries in MongoDB
 * collections reached through DbCentre.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using TorroZo.Common.Obelisk.AntiSpam;
using TorroZo.Common.Obelisk.Configuration;
using TorroZo.Common.Obelisk.Email;
using TorroZo.Data.Repositories;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Services.Obelisk.AntiSpam;

/// <summary>
/// Public methods either catch their own exceptions, log them and return a neutral value (false, an
/// empty list or an Allow result), or delegate to ScanEmailAsync, which does the same. Callers
/// therefore cannot tell a failure from a negative answer by the return value alone.
/// </summary>
public class AntiSpamService : IAntiSpamService
{
    /// <summary>
    /// The classic engine, which reports a points score and the rules it matched.
    /// </summary>
    private readonly IClassicAntiSpamService _classicService;
    private readonly IAiAntiSpamService _aiService;
    /// <summary>
    /// Read once from IOptions.Value in the constructor; every enable flag, threshold and
    /// protection level below comes from this one object.
    /// </summary>
    private readonly AntiSpamOptions _options;
    /// <summary>
    /// Source of the MongoDB collections; each operation wraps a collection in a new MongoQuery
    /// rather than keeping one around.
    /// </summary>
    private readonly DbCentre _dbCentre;
    private readonly ILogger<AntiSpamService> _logger;

    public AntiSpamService(
        IClassicAntiSpamService classicService,
        IAiAntiSpamService aiService,
        IOptions<AntiSpamOptions> options,
        DbCentre dbCentre,
        ILogger<AntiSpamService> logger)
    {
        _classicService = classicService;
        _aiService = aiService;
        _options = options.Value;
        _dbCentre = dbCentre;
        _logger = logger;
    }

    public async Task<CombinedSpamScanResult> ScanEmailAsync(EmailMessage email, CancellationToken cancellationToken = default)
    {
        // Used both as the ScanDate stamp and as the start point for TotalProcessingTime.
        var startTime = DateTime.UtcNow;
        
        var result = new CombinedSpamScanResult
        {
            EmailMessageId = email.Id,
            ScanDate = startTime
        };

        try
        {
            // With the whole service switched off the scan ends here as Legitimate and Allow.
            // ShouldQuarantine and ShouldBlock keep whatever defaults the result type gives, and
            // the blacklist is not consulted.
            if (!_options.Enabled)
            {
                result.IsSpam = false;
                result.Classification = SpamType.Legitimate;
                result.RecommendedAction = SpamAction.Allow;
                result.ReportDetails = "AntiSpam disabled";
                return result;
            }

            // Holds only the engines that are enabled. If both are off, WhenAll on the empty list
            // completes at once and CombineResults sees no engine output, which gives a FinalScore
            // of zero and a Legitimate classification.
            var tasks = new List<Task>();

            // Run classic scan if enabled
            if (_options.Classic.Enabled)
            {
                // Each engine's exceptions are caught inside its own task, so one engine failing
                // leaves the other's result intact and adds a line to Errors instead of aborting
                // the scan; the combined score then weighs only the engine that answered. If the
                // token is already cancelled, Task.Run yields a cancelled task and WhenAll throws
                // into the outer catch.
                tasks.Add(Task.Run(async () =>
                {
                    try
                    {
                        // Both tasks write into the same result object; each sets its own
                        // property, so the order in which they finish does not matter.
                        result.ClassicResult = await _classicService.ScanEmailAsync(email, cancellationToken);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Error in classic spam scan for email {EmailId}", email.Id);
                        // The message is kept on the result, so the error travels with a scan that
                        // still completes.
                        result.Errors.Add($"Classic scan error: {ex.Message}");
                    }
                }, cancellationToken));
            }

            // Run AI scan if enabled
            if (_options.Ai.Enabled)
            {
                tasks.Add(Task.Run(async () =>
                {
                    try
                    {
                        result.AiResult = await _aiService.ScanEmailAsync(email, cancellationToken);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Error in AI spam scan for email {EmailId}", email.Id);
                        result.Errors.Add($"AI scan error: {ex.Message}");
                    }
                }, cancellationToken));
            }

            // Wait for all scans to complete
            await Task.WhenAll(tasks);

            // Combine results
            result = CombineResults(result);

            // Determine recommended action
            result.RecommendedAction = DetermineRecommendedAction(result);
            // Must follow CombineResults, because both decisions read IsSpam and Classification
            // from it. The two flags are judged independently, so both can be true: a Spam result
            // with CombinedSpamScore 0.95 at Medium level passes the 0.6 quarantine bar and the
            // 0.9 block bar.
            result.ShouldQuarantine = await ShouldQuarantineAsync(email, result, cancellationToken);
            result.ShouldBlock = await ShouldBlockAsync(email, result, cancellationToken);

            // Taken after the database lookups, so it covers the whitelist and blacklist queries
            // as well as the engines.
            result.TotalProcessingTime = DateTime.UtcNow - startTime;

            _logger.LogInformation(
                "Combined spam scan completed for email {EmailId} in {ProcessingTime}ms. Result: {IsSpam} ({Classification})", 
                email.Id, result.TotalProcessingTime?.TotalMilliseconds ?? 0, result.IsSpam, result.Classification);
        }
        catch (Exception ex)
        {
            // Reached when something outside the engine tasks fails, such as cancellation, the
            // combining step or a database lookup; the email is then let through as Unknown and
            // Allow rather than held.
            _logger.LogError(ex, "Error in combined spam scan for email {EmailId}", email.Id);
            result.Errors.Add($"Combined scan error: {ex.Message}");
            result.IsSpam = false;
            result.Classification = SpamType.Unknown;
            result.RecommendedAction = SpamAction.Allow;
        }

        return result;
    }

    /// <summary>
    /// Runs the same parallel scan, combining and action steps on raw content, but makes no
    /// whitelist or blacklist lookup, so ShouldQuarantine and ShouldBlock are never set here and no
    /// completion is logged.
    /// </summary>
    public async Task<CombinedSpamScanResult> ScanEmailAsync(string emailContent, CancellationToken cancellationToken = default)
    {
        var startTime = DateTime.UtcNow;
        var emailId = new DbObjectId(); // Temporary ID for content scanning
        
        var result = new CombinedSpamScanResult
        {
            EmailMessageId = emailId,
            ScanDate = startTime
        };

        try
        {
            if (!_options.Enabled)
            {
                result.IsSpam = false;
                result.Classification = SpamType.Legitimate;
                result.RecommendedAction = SpamAction.Allow;
                result.ReportDetails = "AntiSpam disabled";
                return result;
            }

            var tasks = new List<Task>();

            // Run classic scan if enabled
            if (_options.Classic.Enabled)
            {
                tasks.Add(Task.Run(async () =>
                {
                    try
                    {
                        result.ClassicResult = await _classicService.ScanEmailAsync(emailContent, cancellationToken);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Error in classic spam scan for email content");
                        result.Errors.Add($"Classic scan error: {ex.Message}");
                    }
                }, cancellationToken));
            }

            // Run AI scan if enabled
            if (_options.Ai.Enabled)
            {
                tasks.Add(Task.Run(async () =>
                {
                    try
                    {
                        result.AiResult = await _aiService.ScanEmailAsync(emailContent, cancellationToken);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Error in AI spam scan for email content");
                        result.Errors.Add($"AI scan error: {ex.Message}");
                    }
                }, cancellationToken));
            }

            // Wait for all scans to complete
            await Task.WhenAll(tasks);

            // Combine results
            result = CombineResults(result);

            // Determine recommended action
            result.RecommendedAction = DetermineRecommendedAction(result);
            result.TotalProcessingTime = DateTime.UtcNow - startTime;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in combined spam scan for email content");
            result.Errors.Add($"Combined scan error: {ex.Message}");
            result.IsSpam = false;
            result.Classification = SpamType.Unknown;
            result.RecommendedAction = SpamAction.Allow;
        }

        return result;
    }

    /// <summary>
    /// Each of these four helpers runs a complete scan of its own, with both engines and the
    /// database checks. A caller needing several answers can call ScanEmailAsync once and read the
    /// fields instead.
    /// </summary>
    public async Task<bool> IsSpamAsync(EmailMessage email, CancellationToken cancellationToken = default)
    {
        var result = await ScanEmailAsync(email, cancellationToken);
        return result.IsSpam;
    }

    public async Task<bool> ShouldQuarantineAsync(EmailMessage email, CancellationToken cancellationToken = default)
    {
        var result = await ScanEmailAsync(email, cancellationToken);
        return result.ShouldQuarantine;
    }

    public async Task<bool> ShouldBlockAsync(EmailMessage email, CancellationToken cancellationToken = default)
    {
        var result = await ScanEmailAsync(email, cancellationToken);
        return result.ShouldBlock;
    }

    public async Task<SpamAction> GetRecommendedActionAsync(EmailMessage email, CancellationToken cancellationToken = default)
    {
        var result = await ScanEmailAsync(email, cancellationToken);
        return result.RecommendedAction;
    }

    /// <summary>
    /// Sends the user's verdict to each enabled engine: the classic engine gets only the spam flag,
    /// while the AI engine also receives the spam type.
    /// </summary>
    public async Task<bool> LearnFromFeedbackAsync(EmailMessage email, bool isSpam, SpamType spamType, CancellationToken cancellationToken = default)
    {
        try
        {
            // The engine calls start as soon as they are added, so both train concurrently and are
            // awaited together below.
            var tasks = new List<Task<bool>>();

            // Train classic service
            if (_options.Classic.Enabled)
            {
                tasks.Add(_classicService.LearnSpamAsync(email, isSpam, cancellationToken));
            }

            // Train AI service
            if (_options.Ai.Enabled)
            {
                tasks.Add(_aiService.LearnFromFeedbackAsync(email, isSpam, spamType, cancellationToken));
            }

            // Build feedback report
            var report = new SpamReport
            {
                EmailMessageId = 0,
                SenderAddress = email.FromAddress,
                Subject = email.Subject,
                IsSpam = isSpam,
                SpamType = spamType,
                FeedbackDate = DateTime.UtcNow,
                CreatedAt = DateTime.UtcNow
            };

            var results = await Task.WhenAll(tasks);
            // All over an empty array is true, so with both engines disabled the method reports
            // success without training anything. A false from either engine makes the result
            // false, and an exception from either leads to the catch and also returns false.
            var success = results.All(r => r);

            _logger.LogInformation(
                "Learned from feedback for email {EmailId}: {IsSpam} ({SpamType}). Success: {Success}", 
                email.Id, isSpam, spamType, success);

            return success;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error learning from feedback for email {EmailId}", email.Id);
            return false;
        }
    }

    /// <summary>
    /// Refreshes the classic rules and the AI model concurrently under the same rule as feedback
    /// learning: an empty task list counts as success, while any false or exception gives false.
    /// </summary>
    public async Task<bool> UpdateRulesAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var tasks = new List<Task<bool>>();

            if (_options.Classic.Enabled)
            {
                tasks.Add(_classicService.UpdateRulesAsync(cancellationToken));
            }

            if (_options.Ai.Enabled)
            {
                tasks.Add(_aiService.UpdateModelAsync(cancellationToken));
            }

            var results = await Task.WhenAll(tasks);
            var success = results.All(r => r);

            _logger.LogInformation("Updated anti-spam rules. Success: {Success}", success);
            return success;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating anti-spam rules");
            return false;
        }
    }

    /// <summary>
    /// The basic flags are filled in before the try, so they are returned even if a nested status
    /// call or a count fails. In that case the keys set before the failure stay and an "error" key
    /// holds the message.
    /// </summary>
    public async Task<Dictionary<string, object>> GetServiceStatusAsync(CancellationToken cancellationToken = default)
    {
        var status = new Dictionary<string, object>
        {
            ["enabled"] = _options.Enabled,
            ["protection_level"] = _options.ProtectionLevel.ToString(),
            ["classic_enabled"] = _options.Classic.Enabled,
            ["ai_enabled"] = _options.Ai.Enabled,
            ["quarantine_enabled"] = _options.Quarantine.Enabled
        };

        try
        {
            if (_options.Classic.Enabled)
            {
                var classicStatus = await _classicService.GetServiceStatusAsync(cancellationToken);
                status["classic_status"] = classicStatus;
            }

            if (_options.Ai.Enabled)
            {
                var aiStatus = await _aiService.GetModelStatusAsync(cancellationToken);
                status["ai_status"] = aiStatus;
            }

            // Database stats
            status["total_spam_reports"] = 0;
            status["total_quarantine_messages"] = 0;
            // These counts have no IsActive filter, so deactivated entries are counted too, unlike
            // the lists returned by GetWhitelistAsync and GetBlacklistAsync.
            status["total_whitelist_entries"] = await new MongoQuery<WhitelistEntry>(
                _dbCentre.GetCollection<WhitelistEntry>()).CountAsync();
            status["total_blacklist_entries"] = await new MongoQuery<BlacklistEntry>(
                _dbCentre.GetCollection<BlacklistEntry>()).CountAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting service status");
            status["error"] = ex.Message;
        }

        return status;
    }

    /// <summary>
    /// Returns only active rules, in ascending Priority order. A database failure also yields an
    /// empty list.
    /// </summary>
    public async Task<List<SpamRule>> GetActiveRulesAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            return await new MongoQuery<SpamRule>(_dbCentre.GetCollection<SpamRule>())
                .Where(r => r.IsActive)
                .OrderBy(r => r.Priority)
                .ToListAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting active spam rules");
            return new List<SpamRule>();
        }
    }

    /// <summary>
    /// Whatever the caller set, the rule is stored active with both timestamps set to now, and the
    /// caller's object is changed in place.
    /// </summary>
    public async Task<bool> AddCustomRuleAsync(SpamRule rule, CancellationToken cancellationToken = default)
    {
        try
        {
            rule.CreatedAt = DateTime.UtcNow;
            rule.UpdatedAt = DateTime.UtcNow;
            rule.IsActive = true;

            var query = new MongoQuery<SpamRule>(_dbCentre.GetCollection<SpamRule>());
            await query.InsertOneAsync(rule);

            _logger.LogInformation("Added custom spam rule: {RuleName}", rule.Name);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error adding custom spam rule: {RuleName}", rule.Name);
            return false;
        }
    }

    /// <summary>
    /// Finds the rule by turning the numeric id into its string form and building a DbObjectId from
    /// that, and returns false when nothing matches. Only name, description, pattern, score,
    /// priority and the active flag are copied, so CreatedAt and any other stored fields keep their
    /// database values.
    /// </summary>
    public async Task<bool> UpdateCustomRuleAsync(long ruleId, SpamRule rule, CancellationToken cancellationToken = default)
    {
        try
        {
            var existingRule = await new MongoQuery<SpamRule>(_dbCentre.GetCollection<SpamRule>())
                .Where(r => r.Id == new DbObjectId(ruleId.ToString()))
                .FirstOrDefaultAsync();

            if (existingRule == null)
            {
                return false;
            }

            existingRule.Name = rule.Name;
            existingRule.Description = rule.Description;
            existingRule.Pattern = rule.Pattern;
            existingRule.Score = rule.Score;
            existingRule.Priority = rule.Priority;
            existingRule.IsActive = rule.IsActive;
            existingRule.UpdatedAt = DateTime.UtcNow;
            // Filtered on the id of the document just read, so the write goes back to that same
            // document.
            await new MongoQuery<SpamRule>(_dbCentre.GetCollection<SpamRule>()).Where(r => r.Id == existingRule.Id).UpdateOneAsync(existingRule);

            _logger.LogInformation("Updated custom spam rule: {RuleName}", rule.Name);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating custom spam rule: {RuleId}", ruleId);
            return false;
        }
    }

    /// <summary>
    /// Reads the rule first, so a missing id returns false and the log can name the rule; the
    /// delete then targets the id that was found.
    /// </summary>
    public async Task<bool> DeleteCustomRuleAsync(long ruleId, CancellationToken cancellationToken = default)
    {
        try
        {
            var rule = await new MongoQuery<SpamRule>(_dbCentre.GetCollection<SpamRule>())
                .Where(r => r.Id == new DbObjectId(ruleId.ToString()))
                .FirstOrDefaultAsync();

            if (rule == null)
            {
                return false;
            }

            await new MongoQuery<SpamRule>(_dbCentre.GetCollection<SpamRule>())
                .Where(r => r.Id == rule.Id)
                .DeleteOneAsync();

            _logger.LogInformation("Deleted custom spam rule: {RuleName}", rule.Name);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error deleting custom spam rule: {RuleId}", ruleId);
            return false;
        }
    }

    /// <summary>
    /// Lists active entries only, sorted by address; errors also give an empty list.
    /// </summary>
    public async Task<List<WhitelistEntry>> GetWhitelistAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            return await new MongoQuery<WhitelistEntry>(_dbCentre.GetCollection<WhitelistEntry>())
                .Where(w => w.IsActive)
                .OrderBy(w => w.EmailAddress)
                .ToListAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting whitelist");
            return new List<WhitelistEntry>();
        }
    }

    /// <summary>
    /// Works as an upsert keyed on the address string. An existing entry, even a deactivated one,
    /// is reactivated and its reason replaced, so repeated calls reuse the same document; otherwise
    /// a new active entry is inserted.
    /// </summary>
    public async Task<bool> AddToWhitelistAsync(string emailAddress, string reason, CancellationToken cancellationToken = default)
    {
        try
        {
            // Check if already exists
            var existing = await new MongoQuery<WhitelistEntry>(_dbCentre.GetCollection<WhitelistEntry>())
                .Where(w => w.EmailAddress == emailAddress)
                .FirstOrDefaultAsync();

            if (existing != null)
            {
                existing.IsActive = true;
                existing.Reason = reason;
                existing.UpdatedAt = DateTime.UtcNow;
                await new MongoQuery<WhitelistEntry>(_dbCentre.GetCollection<WhitelistEntry>()).Where(w => w.Id == existing.Id).UpdateOneAsync(existing);
            }
            else
            {
                var entry = new WhitelistEntry
                {
                    EmailAddress = emailAddress,
                    Reason = reason,
                    IsActive = true,
                    CreatedAt = DateTime.UtcNow,
                    UpdatedAt = DateTime.UtcNow
                };

                var query = new MongoQuery<WhitelistEntry>(_dbCentre.GetCollection<WhitelistEntry>());
                await query.InsertOneAsync(entry);
            }

            _logger.LogInformation("Added {EmailAddress} to whitelist", emailAddress);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error adding {EmailAddress} to whitelist", emailAddress);
            return false;
        }
    }

    /// <summary>
    /// A soft delete: the entry stays in the collection with IsActive false, which lets
    /// AddToWhitelistAsync revive it later. True is returned even when no entry existed.
    /// </summary>
    public async Task<bool> RemoveFromWhitelistAsync(string emailAddress, CancellationToken cancellationToken = default)
    {
        try
        {
            var entry = await new MongoQuery<WhitelistEntry>(_dbCentre.GetCollection<WhitelistEntry>())
                .Where(w => w.EmailAddress == emailAddress)
                .FirstOrDefaultAsync();

            if (entry != null)
            {
                entry.IsActive = false;
                entry.UpdatedAt = DateTime.UtcNow;
                await new MongoQuery<WhitelistEntry>(_dbCentre.GetCollection<WhitelistEntry>()).Where(w => w.Id == entry.Id).UpdateOneAsync(entry);
            }

            _logger.LogInformation("Removed {EmailAddress} from whitelist", emailAddress);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error removing {EmailAddress} from whitelist", emailAddress);
            return false;
        }
    }

    /// <summary>
    /// Same shape as GetWhitelistAsync: active entries only, sorted by address, and an empty list
    /// on error.
    /// </summary>
    public async Task<List<BlacklistEntry>> GetBlacklistAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            return await new MongoQuery<BlacklistEntry>(_dbCentre.GetCollection<BlacklistEntry>())
                .Where(b => b.IsActive)
                .OrderBy(b => b.EmailAddress)
                .ToListAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting blacklist");
            return new List<BlacklistEntry>();
        }
    }

    /// <summary>
    /// Mirrors AddToWhitelistAsync: reactivates and updates an existing entry for the address, or
    /// inserts a new active one.
    /// </summary>
    public async Task<bool> AddToBlacklistAsync(string emailAddress, string reason, CancellationToken cancellationToken = default)
    {
        try
        {
            // Check if already exists
            var existing = await new MongoQuery<BlacklistEntry>(_dbCentre.GetCollection<BlacklistEntry>())
                .Where(b => b.EmailAddress == emailAddress)
                .FirstOrDefaultAsync();

            if (existing != null)
            {
                existing.IsActive = true;
                existing.Reason = reason;
                existing.UpdatedAt = DateTime.UtcNow;
                await new MongoQuery<BlacklistEntry>(_dbCentre.GetCollection<BlacklistEntry>()).Where(b => b.Id == existing.Id).UpdateOneAsync(existing);
            }
            else
            {
                var entry = new BlacklistEntry
                {
                    EmailAddress = emailAddress,
                    Reason = reason,
                    IsActive = true,
                    CreatedAt = DateTime.UtcNow,
                    UpdatedAt = DateTime.UtcNow
                };

                var query = new MongoQuery<BlacklistEntry>(_dbCentre.GetCollection<BlacklistEntry>());
                await query.InsertOneAsync(entry);
            }

            _logger.LogInformation("Added {EmailAddress} to blacklist", emailAddress);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error adding {EmailAddress} to blacklist", emailAddress);
            return false;
        }
    }

    /// <summary>
    /// Soft delete like RemoveFromWhitelistAsync, and it also returns true when the address was
    /// never listed.
    /// </summary>
    public async Task<bool> RemoveFromBlacklistAsync(string emailAddress, CancellationToken cancellationToken = default)
    {
        try
        {
            var entry = await new MongoQuery<BlacklistEntry>(_dbCentre.GetCollection<BlacklistEntry>())
                .Where(b => b.EmailAddress == emailAddress)
                .FirstOrDefaultAsync();

            if (entry != null)
            {
                entry.IsActive = false;
                entry.UpdatedAt = DateTime.UtcNow;
                await new MongoQuery<BlacklistEntry>(_dbCentre.GetCollection<BlacklistEntry>()).Where(b => b.Id == entry.Id).UpdateOneAsync(entry);
            }

            _logger.LogInformation("Removed {EmailAddress} from blacklist", emailAddress);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error removing {EmailAddress} from blacklist", emailAddress);
            return false;
        }
    }

    /// <summary>
    /// Turns the engine outputs into FinalScore, a classification, a probability map and a report,
    /// all written onto the result object that is also returned. The classic score is normalized
    /// first: with Classic.SpamThreshold 5 and the Medium cutoff 0.6, a SpamScore of 5 maps to 5 /
    /// 5 * 0.6 = 0.6, exactly the cutoff, while a SpamScore of 10 gives 1.2 and is clamped to 1.
    /// </summary>
    private CombinedSpamScanResult CombineResults(CombinedSpamScanResult result)
    {
        // spamd's points scaled so that spamd's own threshold lands on the level's spam threshold
        var classicScore = Math.Clamp((result.ClassicResult?.SpamScore ?? 0) / _options.Classic.SpamThreshold * GetSpamThreshold(), 0, 1);
        // A missing AI result or a missing key counts as probability 0 here.
        var aiScore = result.AiResult?.Probabilities.GetValueOrDefault("spam", 0) ?? 0;
        var aiPhishing = result.AiResult?.Probabilities.GetValueOrDefault("phishing", 0) ?? 0;
        var aiMarketing = result.AiResult?.Probabilities.GetValueOrDefault("marketing", 0) ?? 0;

        // Weight the scores based on protection level
        var weights = GetProtectionWeights();
        // An engine's weight is dropped when it gave no usable answer: no classic result, or an AI
        // result without a "spam" probability. The division below renormalizes whatever weight
        // remains, so a single working engine decides FinalScore alone.
        weights = (result.ClassicResult != null ? weights.classicWeight : 0, result.AiResult?.Probabilities.ContainsKey("spam") == true ? weights.aiWeight : 0);
        
        // Worked example at Medium, weights 0.7 and 0.3: classic 0.6 and AI 0.9 give (0.42 + 0.27)
        // / 1.0 = 0.69, above the 0.6 cutoff, so Spam. Without a classic result the weights become
        // 0 and 0.3 and FinalScore is just the AI value 0.9. When both weights are zero the score
        // is 0 instead of a division by zero.
        result.FinalScore = weights.classicWeight + weights.aiWeight == 0 ? 0 : (
            (classicScore * weights.classicWeight) +
            (aiScore * weights.aiWeight)
        ) / (weights.classicWeight + weights.aiWeight);

        // Determine classification
        if (result.AiResult?.Probabilities.ContainsKey("phishing") == true && aiPhishing >= _options.Ai.PhishingThreshold)
        {
            // Phishing is tested first and marketing second, so an AI phishing or marketing
            // verdict wins over the combined score even when FinalScore is under the spam cutoff.
            // Both checks depend on the AI engine alone and use their own thresholds from the Ai
            // options.
            result.Classification = SpamType.Phishing;
            result.IsSpam = true;
        }
        else if (result.AiResult?.Probabilities.ContainsKey("marketing") == true && aiMarketing >= _options.Ai.MarketingThreshold)
        {
            result.Classification = SpamType.Marketing;
            result.IsSpam = true;
        }
        else if (result.FinalScore >= GetSpamThreshold())
        {
            result.Classification = SpamType.Spam;
            result.IsSpam = true;
        }
        else
        {
            result.Classification = SpamType.Legitimate;
            result.IsSpam = false;
        }

        // Combine probabilities
        result.AllProbabilities["classic_spam"] = classicScore;
        // The classic value stored here is the normalized 0 to 1 score, not the engine's raw
        // points, which appear only in the report text.
        result.AllProbabilities["ai_spam"] = aiScore;
        result.AllProbabilities["ai_phishing"] = aiPhishing;
        result.AllProbabilities["ai_marketing"] = aiMarketing;
        result.AllProbabilities["combined_spam"] = result.FinalScore;

        // Combine rules matched
        if (result.ClassicResult?.RulesMatched != null)
        {
            // Matched rules come from the classic engine only.
            result.AllRulesMatched.AddRange(result.ClassicResult.RulesMatched);
        }

        // Add combined report details
        result.ReportDetails = GenerateCombinedReport(result);

        return result;
    }

    /// <summary>
    /// Non-spam is always allowed and phishing is always blocked. Spam is blocked at a
    /// CombinedSpamScore of 0.8 or more and quarantined below that, so Spam at 0.75 is quarantined.
    /// Marketing and any other type are quarantined.
    /// </summary>
    private SpamAction DetermineRecommendedAction(CombinedSpamScanResult result)
    {
        if (!result.IsSpam)
        {
            return SpamAction.Allow;
        }

        switch (result.Classification)
        {
            case SpamType.Phishing:
                return SpamAction.Block;
            case SpamType.Spam:
                return result.CombinedSpamScore >= 0.8 ? SpamAction.Block : SpamAction.Quarantine;
            case SpamType.Marketing:
                return SpamAction.Quarantine;
            default:
                return SpamAction.Quarantine;
        }
    }

    /// <summary>
    /// An active whitelist entry whose address equals FromAddress overrides any spam verdict. The
    /// threshold table holds the same values as GetSpamThreshold but is compared against
    /// CombinedSpamScore: spam scoring 0.7 is quarantined at High level (0.4) but not at Low (0.8).
    /// </summary>
    private async Task<bool> ShouldQuarantineAsync(EmailMessage email, CombinedSpamScanResult result, CancellationToken cancellationToken)
    {
        if (!result.IsSpam)
        {
            return false;
        }

        // Check whitelist first
        var isWhitelisted = await new MongoQuery<WhitelistEntry>(_dbCentre.GetCollection<WhitelistEntry>())
            .Where(w => w.EmailAddress == email.FromAddress && w.IsActive)
            .AnyAsync();

        if (isWhitelisted)
        {
            return false;
        }

        // Determine based on protection level
        var threshold = _options.ProtectionLevel switch
        {
            ProtectionLevel.Maximum => 0.2,
            ProtectionLevel.High => 0.4,
            ProtectionLevel.Medium => 0.6,
            ProtectionLevel.Low => 0.8,
            _ => 0.6
        };

        return result.CombinedSpamScore >= threshold;
    }

    /// <summary>
    /// Precedence is whitelist, then blacklist, then the scan verdict. A whitelisted sender is
    /// never blocked, even when also blacklisted, and a blacklisted sender is blocked even when the
    /// scan found the email clean. Otherwise only phishing, or Spam with a CombinedSpamScore of at
    /// least 0.9, is blocked; that is a higher bar than the 0.8 used for the recommended action.
    /// </summary>
    private async Task<bool> ShouldBlockAsync(EmailMessage email, CombinedSpamScanResult result, CancellationToken cancellationToken)
    {
        // Check whitelist first
        var isWhitelisted = await new MongoQuery<WhitelistEntry>(_dbCentre.GetCollection<WhitelistEntry>())
            .Where(w => w.EmailAddress == email.FromAddress && w.IsActive)
            .AnyAsync();

        if (isWhitelisted)
        {
            return false;
        }

        // Check blacklist (automatic block)
        var isBlacklisted = await new MongoQuery<BlacklistEntry>(_dbCentre.GetCollection<BlacklistEntry>())
            .Where(b => b.EmailAddress == email.FromAddress && b.IsActive)
            .AnyAsync();

        if (isBlacklisted)
        {
            return true;
        }

        if (!result.IsSpam)
        {
            return false;
        }

        // Block high-confidence spam and phishing
        return result.Classification == SpamType.Phishing ||
               (result.Classification == SpamType.Spam && result.CombinedSpamScore >= 0.9);
    }

    /// <summary>
    /// Each pair sums to 1.0, and stricter levels lean more on the AI engine: Maximum gives it 70
    /// percent and Low only 20 percent. Unlisted levels fall back to an even split.
    /// </summary>
    private (double classicWeight, double aiWeight) GetProtectionWeights()
    {
        return _options.ProtectionLevel switch
        {
            ProtectionLevel.Maximum => (0.3, 0.7),
            ProtectionLevel.High => (0.5, 0.5),
            ProtectionLevel.Medium => (0.7, 0.3),
            ProtectionLevel.Low => (0.8, 0.2),
            _ => (0.5, 0.5)
        };
    }

    /// <summary>
    /// Stricter levels flag mail at lower scores, from 0.2 at Maximum to 0.8 at Low, and an
    /// unlisted level gets the Medium value. CombineResults uses this both to scale the classic
    /// score and as the spam cutoff, so a classic score at the engine's own threshold lands on this
    /// value.
    /// </summary>
    private double GetSpamThreshold()
    {
        return _options.ProtectionLevel switch
        {
            ProtectionLevel.Maximum => 0.2,
            ProtectionLevel.High => 0.4,
            ProtectionLevel.Medium => 0.6,
            ProtectionLevel.Low => 0.8,
            _ => 0.6
        };
    }

    /// <summary>
    /// Builds one string of parts joined by "; ": score, classification and action first, then the
    /// classic engine's raw score with one decimal (7.46 shows as 7.5), the three AI probabilities
    /// as percentages with one decimal, and at most the first five matched rules.
    /// </summary>
    private string GenerateCombinedReport(CombinedSpamScanResult result)
    {
        var details = new List<string>
        {
            $"Combined Spam Score: {result.CombinedSpamScore:P1}",
            $"Classification: {result.Classification}",
            $"Recommended Action: {result.RecommendedAction}"
        };

        if (result.ClassicResult != null)
        {
            details.Add($"Classic Score: {result.ClassicResult.SpamScore:F1}");
        }

        if (result.AiResult != null)
        {
            details.Add($"AI Spam: {result.AiResult.Probabilities.GetValueOrDefault("spam", 0):P1}");
            details.Add($"AI Phishing: {result.AiResult.Probabilities.GetValueOrDefault("phishing", 0):P1}");
            details.Add($"AI Marketing: {result.AiResult.Probabilities.GetValueOrDefault("marketing", 0):P1}");
        }

        if (result.AllRulesMatched.Any())
        {
            details.Add($"Rules Matched: {string.Join(", ", result.AllRulesMatched.Take(5))}");
        }

        return string.Join("; ", details);
    }
}
