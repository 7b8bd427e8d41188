/*
 * Declares the contract for a classic rule and Bayes spam scanner. The five query operations
 * (scan, verdict, score, matched rules, report) each come as a pair: one overload takes a parsed
 * EmailMessage and the other takes raw message text. Training, availability, rule updates and
 * status sit beside them.
 */
using TorroZo.Common.Obelisk.AntiSpam;
using TorroZo.Common.Obelisk.Email;

namespace TorroZo.Services.Obelisk.AntiSpam;

/// <summary>Classic rule/Bayes spam scanner (SpamAssassin spamd)</summary>
public interface IClassicAntiSpamService
{
    Task<SpamScanResult> ScanEmailAsync(EmailMessage email, CancellationToken cancellationToken = default);
    Task<SpamScanResult> ScanEmailAsync(string emailContent, CancellationToken cancellationToken = default);
    Task<bool> IsSpamAsync(EmailMessage email, CancellationToken cancellationToken = default);
    Task<bool> IsSpamAsync(string emailContent, CancellationToken cancellationToken = default);
    Task<double> GetSpamScoreAsync(EmailMessage email, CancellationToken cancellationToken = default);
    Task<double> GetSpamScoreAsync(string emailContent, CancellationToken cancellationToken = default);
    Task<List<string>> GetMatchedRulesAsync(EmailMessage email, CancellationToken cancellationToken = default);
    Task<List<string>> GetMatchedRulesAsync(string emailContent, CancellationToken cancellationToken = default);
    Task<string> GetSpamReportAsync(EmailMessage email, CancellationToken cancellationToken = default);
    Task<string> GetSpamReportAsync(string emailContent, CancellationToken cancellationToken = default);
    /// <summary>
    /// The two training methods accept only a parsed EmailMessage, with no raw-text overload. Each
    /// reports its outcome as a bool.
    /// </summary>
    Task<bool> LearnSpamAsync(EmailMessage email, bool isSpam, CancellationToken cancellationToken = default);
    Task<bool> LearnHamAsync(EmailMessage email, bool isHam, CancellationToken cancellationToken = default);
    /// <summary>
    /// These three members take no message and deal with the scanner service itself rather than
    /// with any one email.
    /// </summary>
    Task<bool> IsServiceAvailableAsync(CancellationToken cancellationToken = default);
    Task<bool> UpdateRulesAsync(CancellationToken cancellationToken = default);
    Task<Dictionary<string, object>> GetServiceStatusAsync(CancellationToken cancellationToken = default);
}
