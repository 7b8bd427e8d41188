using TorroZo.Common.Obelisk.AntiSpam;

namespace TorroZo.Common.Obelisk.Infrastructure;

public interface IDistributedAiModelService
{
    /// <summary>
    /// Get the spam detection model (loads from distributed cache if not in memory)
    /// </summary>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>ML transformer model</returns>
    Task<Microsoft.ML.ITransformer> GetSpamModelAsync(CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Get the categorization model
    /// </summary>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>ML transformer model</returns>
    Task<Microsoft.ML.ITransformer> GetCategorizationModelAsync(CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Update the spam detection model across all instances
    /// </summary>
    /// <param name="model">Updated ML transformer model</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if model was updated successfully</returns>
    Task<bool> UpdateSpamModelAsync(Microsoft.ML.ITransformer model, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Update the categorization model across all instances
    /// </summary>
    /// <param name="model">Updated ML transformer model</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if model was updated successfully</returns>
    Task<bool> UpdateCategorizationModelAsync(Microsoft.ML.ITransformer model, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Get the ML context (shared across all instances)
    /// </summary>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>ML context instance</returns>
    Task<Microsoft.ML.MLContext> GetMLContextAsync(CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Get sender reputation cache (distributed across instances)
    /// </summary>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Dictionary of sender reputations</returns>
    Task<Dictionary<string, SenderReputation>> GetSenderReputationsAsync(CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Update sender reputation across all instances
    /// </summary>
    /// <param name="senderAddress">Email sender address</param>
    /// <param name="reputation">Updated reputation</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if reputation was updated successfully</returns>
    Task<bool> UpdateSenderReputationAsync(string senderAddress, SenderReputation reputation, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Get behavioral analysis cache (distributed across instances)
    /// </summary>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Dictionary of behavioral analyses</returns>
    Task<Dictionary<string, BehavioralAnalysis>> GetBehavioralAnalysesAsync(CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Update behavioral analysis across all instances
    /// </summary>
    /// <param name="userId">User ID</param>
    /// <param name="analysis">Updated analysis</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if analysis was updated successfully</returns>
    Task<bool> UpdateBehavioralAnalysisAsync(string userId, BehavioralAnalysis analysis, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Check if a model is available (not corrupted or expired)
    /// </summary>
    /// <param name="modelType">Model type to check</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if model is available and valid</returns>
    Task<bool> IsModelAvailableAsync(string modelType, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Get model last update timestamp
    /// </summary>
    /// <param name="modelType">Model type</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Last update timestamp</returns>
    Task<DateTime> GetModelLastUpdatedAsync(string modelType, CancellationToken cancellationToken = default);
}
