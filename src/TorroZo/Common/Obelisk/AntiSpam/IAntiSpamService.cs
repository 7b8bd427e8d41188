/*
 * The contract for mail spam handling: scanning messages into combined classic and AI verdicts,
 * answering single questions about a message, learning from user feedback, and managing custom
 * rules and the sender white and black lists.
 */
using TorroZo.Common.Obelisk.Email;

namespace TorroZo.Common.Obelisk.AntiSpam;

/// <summary>Anti-spam verdicts (classic and AI combined), feedback, custom rules and sender lists</summary>
public interface IAntiSpamService
{
    Task<CombinedSpamScanResult> ScanEmailAsync(EmailMessage email, CancellationToken cancellationToken = default);
    /// <summary>
    /// This overload scans raw message text instead of a parsed EmailMessage.
    /// </summary>
    Task<CombinedSpamScanResult> ScanEmailAsync(string emailContent, CancellationToken cancellationToken = default);
    /// <summary>
    /// Each of these four gives one part of a verdict, of the kinds CombinedSpamScanResult also
    /// carries: IsSpam, ShouldQuarantine, ShouldBlock and RecommendedAction.
    /// </summary>
    Task<bool> IsSpamAsync(EmailMessage email, CancellationToken cancellationToken = default);
    Task<bool> ShouldQuarantineAsync(EmailMessage email, CancellationToken cancellationToken = default);
    Task<bool> ShouldBlockAsync(EmailMessage email, CancellationToken cancellationToken = default);
    Task<SpamAction> GetRecommendedActionAsync(EmailMessage email, CancellationToken cancellationToken = default);
    /// <summary>
    /// The label is the isSpam flag plus a SpamType, the same pair a SpamTrainingSample holds.
    /// </summary>
    Task<bool> LearnFromFeedbackAsync(EmailMessage email, bool isSpam, SpamType spamType, CancellationToken cancellationToken = default);
    Task<bool> UpdateRulesAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Status comes back as a name-to-value dictionary, not a typed model.
    /// </summary>
    Task<Dictionary<string, object>> GetServiceStatusAsync(CancellationToken cancellationToken = default);
    Task<List<SpamRule>> GetActiveRulesAsync(CancellationToken cancellationToken = default);
    Task<bool> AddCustomRuleAsync(SpamRule rule, CancellationToken cancellationToken = default);
    /// <summary>
    /// Update and delete address a rule by a long id, while SpamRule.Id is typed DbObjectId and
    /// filled from a counter of longs.
    /// </summary>
    Task<bool> UpdateCustomRuleAsync(long ruleId, SpamRule rule, CancellationToken cancellationToken = default);
    Task<bool> DeleteCustomRuleAsync(long ruleId, CancellationToken cancellationToken = default);
    Task<List<WhitelistEntry>> GetWhitelistAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Entries are keyed by sender address; the reason has the same role as WhitelistEntry.Reason.
    /// </summary>
    Task<bool> AddToWhitelistAsync(string emailAddress, string reason, CancellationToken cancellationToken = default);
    Task<bool> RemoveFromWhitelistAsync(string emailAddress, CancellationToken cancellationToken = default);
    Task<List<BlacklistEntry>> GetBlacklistAsync(CancellationToken cancellationToken = default);
    Task<bool> AddToBlacklistAsync(string emailAddress, string reason, CancellationToken cancellationToken = default);
    Task<bool> RemoveFromBlacklistAsync(string emailAddress, CancellationToken cancellationToken = default);
}
