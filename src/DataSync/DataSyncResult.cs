namespace TorroZo.Services.DataSync;

/// <summary>
/// Result of a data synchronization operation
/// </summary>
public class DataSyncResult
{
    /// <summary>
    /// Whether the synchronization was successful
    /// </summary>
    public bool Success { get; set; }

    /// <summary>
    /// Name of the strategy that performed the sync
    /// </summary>
    public string StrategyName { get; set; } = string.Empty;

    /// <summary>
    /// Type of entity that was synchronized
    /// </summary>
    public string EntityType { get; set; } = string.Empty;

    /// <summary>
    /// ID of the entity that was synchronized
    /// </summary>
    public string EntityId { get; set; } = string.Empty;

    /// <summary>
    /// Number of fields that were updated
    /// </summary>
    public int FieldsUpdated { get; set; }

    /// <summary>
    /// List of field names that were updated
    /// </summary>
    public List<string> UpdatedFields { get; set; } = new();

    /// <summary>
    /// Error message if synchronization failed
    /// </summary>
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Exception details if synchronization failed
    /// </summary>
    public Exception? Exception { get; set; }

    /// <summary>
    /// Duration of the synchronization operation
    /// </summary>
    public TimeSpan Duration { get; set; }

    /// <summary>
    /// Timestamp when the sync operation started
    /// </summary>
    public DateTime StartedAt { get; set; }

    /// <summary>
    /// Timestamp when the sync operation completed
    /// </summary>
    public DateTime CompletedAt { get; set; }

    /// <summary>
    /// Whether the entity was found and processed
    /// </summary>
    public bool EntityFound { get; set; } = true;

    /// <summary>
    /// Whether any changes were made during synchronization
    /// </summary>
    public bool HasChanges { get; set; }

    /// <summary>
    /// Additional metadata about the synchronization
    /// </summary>
    public Dictionary<string, object?> Metadata { get; set; } = new();

    /// <summary>
    /// Create a successful sync result
    /// </summary>
    public static DataSyncResult CreateSuccess(
        string strategyName, 
        string entityType, 
        string entityId, 
        int fieldsUpdated = 0,
        List<string>? updatedFields = null)
    {
        return new DataSyncResult
        {
            Success = true,
            StrategyName = strategyName,
            EntityType = entityType,
            EntityId = entityId,
            FieldsUpdated = fieldsUpdated,
            UpdatedFields = updatedFields ?? new List<string>(),
            HasChanges = fieldsUpdated > 0,
            CompletedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Create a failed sync result
    /// </summary>
    public static DataSyncResult Failure(
        string strategyName, 
        string entityType, 
        string entityId, 
        string errorMessage, 
        Exception? exception = null)
    {
        return new DataSyncResult
        {
            Success = false,
            StrategyName = strategyName,
            EntityType = entityType,
            EntityId = entityId,
            ErrorMessage = errorMessage,
            Exception = exception,
            CompletedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Create a sync result for entity not found
    /// </summary>
    public static DataSyncResult EntityNotFound(
        string strategyName, 
        string entityType, 
        string entityId)
    {
        return new DataSyncResult
        {
            Success = false,
            StrategyName = strategyName,
            EntityType = entityType,
            EntityId = entityId,
            EntityFound = false,
            ErrorMessage = $"Entity with ID '{entityId}' not found",
            CompletedAt = DateTime.UtcNow
        };
    }
}
