using TorroZo.Common.Obelisk.Email;
using TorroZo.Restme.Core.Models;

namespace TorroZo.Services.Obelisk.AiCategorization;

/// <summary>
/// Interface for AI-based email categorization service
/// </summary>
public interface IEmailCategorizationService
{
    /// <summary>
    /// Categorize email automatically based on AI analysis
    /// </summary>
    /// <param name="email">Email message to categorize</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Email category with confidence score</returns>
    Task<EmailCategory> CategorizeEmailAsync(EmailMessage email, CancellationToken cancellationToken = default);

    /// <summary>
    /// Re-categorize existing email with new AI analysis
    /// </summary>
    /// <param name="email">Email message to categorize</param>
    /// <param name="newCategoryType">New category type to assign</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Updated email category</returns>
    Task<EmailCategory> RecategorizeEmailAsync(EmailMessage email, EmailCategoryType newCategoryType, CancellationToken cancellationToken = default);

    /// <summary>
    /// Save training data for AI model improvement
    /// </summary>
    /// <param name="email">Email message</param>
    /// <param name="categoryType">Verified category type from user</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Task completion</returns>
    Task SaveTrainingDataAsync(EmailMessage email, EmailCategoryType categoryType, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get model performance metrics
    /// </summary>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Model metrics including accuracy, precision, recall</returns>
    Task<Dictionary<string, object>> GetModelMetricsAsync(CancellationToken cancellationToken = default);
}
