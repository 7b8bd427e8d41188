using TorroZo.Common.Obelisk.AntiSpam;
using TorroZo.Common.Obelisk.Email;
using TorroZo.Restme.Core.Models;

namespace TorroZo.Services.Obelisk.AntiSpam;

/// <summary>
/// Interface for AI-based anti-spam service
/// </summary>
public interface IAiAntiSpamService
{
    /// <summary>
    /// Scan email for spam using AI analysis
    /// </summary>
    /// <param name="email">Email message to scan</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>AI spam scan result</returns>
    Task<AiSpamScanResult> ScanEmailAsync(EmailMessage email, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Scan email for spam using AI analysis (string content)
    /// </summary>
    /// <param name="emailContent">Email content as string</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>AI spam scan result</returns>
    Task<AiSpamScanResult> ScanEmailAsync(string emailContent, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Check if email is spam using AI
    /// </summary>
    /// <param name="email">Email message to check</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if spam, false otherwise</returns>
    Task<bool> IsSpamAsync(EmailMessage email, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Check if email is phishing using AI
    /// </summary>
    /// <param name="email">Email message to check</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if phishing, false otherwise</returns>
    Task<bool> IsPhishingAsync(EmailMessage email, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Check if email is marketing spam using AI
    /// </summary>
    /// <param name="email">Email message to check</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if marketing spam, false otherwise</returns>
    Task<bool> IsMarketingAsync(EmailMessage email, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Get spam classification using AI
    /// </summary>
    /// <param name="email">Email message to classify</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Spam type classification</returns>
    Task<SpamType> ClassifyEmailAsync(EmailMessage email, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Get spam probability scores using AI
    /// </summary>
    /// <param name="email">Email message to analyze</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Spam probabilities (0.0 to 1.0)</returns>
    Task<Dictionary<string, double>> GetSpamProbabilitiesAsync(EmailMessage email, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Extract suspicious URLs from email using AI
    /// </summary>
    /// <param name="email">Email message to analyze</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Suspicious URLs</returns>
    Task<List<string>> ExtractSuspiciousUrlsAsync(EmailMessage email, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Extract suspicious keywords from email using AI
    /// </summary>
    /// <param name="email">Email message to analyze</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Suspicious keywords</returns>
    Task<List<string>> ExtractSuspiciousKeywordsAsync(EmailMessage email, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Analyze sender reputation using AI
    /// </summary>
    /// <param name="senderAddress">Email sender address</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Sender reputation analysis</returns>
    Task<SenderReputation> AnalyzeSenderReputationAsync(string senderAddress, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Analyze behavioral patterns using AI
    /// </summary>
    /// <param name="email">Email message to analyze</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Behavioral analysis result</returns>
    Task<BehavioralAnalysis> AnalyzeBehavioralPatternsAsync(EmailMessage email, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Train the AI model with new spam data
    /// </summary>
    /// <param name="email">Email message for training</param>
    /// <param name="isSpam">Whether the email is spam</param>
    /// <param name="spamType">Type of spam</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if training was successful</returns>
    Task<bool> LearnFromFeedbackAsync(EmailMessage email, bool isSpam, SpamType spamType, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Update the AI model with new training data
    /// </summary>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if model was updated successfully</returns>
    Task<bool> UpdateModelAsync(CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Check if AI model is available and trained
    /// </summary>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if model is available, false otherwise</returns>
    Task<bool> IsModelAvailableAsync(CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Get AI model information
    /// </summary>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Model information dictionary</returns>
    Task<Dictionary<string, object>> GetModelStatusAsync(CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Get supported languages for spam detection
    /// </summary>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>List of supported language codes</returns>
    Task<List<string>> GetSupportedLanguagesAsync(CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Check if a language is supported
    /// </summary>
    /// <param name="language">Language code to check</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if supported, false otherwise</returns>
    Task<bool> IsLanguageSupportedAsync(string language, CancellationToken cancellationToken = default);
}
