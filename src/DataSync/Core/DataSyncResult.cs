/*
 * Carries the outcome of one sync run for a single entity, built through three factory methods
 * that each fill strategy, entity type and ID and stamp CompletedAt with UTC time. The factories
 * differ in which of the change counters, error text, exception and EntityFound flag they set.
 */
namespace TorroZo.Services.DataSync.Core;

public class DataSyncResult
{
    public bool Success { get; set; }
    public int FieldsUpdated { get; set; }
    public string ErrorMessage { get; set; }
    public Exception Exception { get; set; }
    public TimeSpan Duration { get; set; }
    public DateTime StartedAt { get; set; }
    public DateTime CompletedAt { get; set; }

    public string StrategyName { get; set; } = string.Empty;
    public string EntityType { get; set; } = string.Empty;
    public string EntityId { get; set; } = string.Empty;
    public List<string> UpdatedFields { get; set; } = new();
    /// <summary>
    /// Defaults to true, so only results built by EntityNotFound report a missing entity;
    /// CreateSuccess and Failure leave it true.
    /// </summary>
    public bool EntityFound { get; set; } = true;
    public bool HasChanges { get; set; }
    public Dictionary<string, object> Metadata { get; set; } = new();

    /// <summary>
    /// HasChanges is derived from fieldsUpdated: passing 1 gives HasChanges true, while the default
    /// 0 leaves it false. A null updatedFields list is replaced with an empty one, so callers can
    /// enumerate UpdatedFields without a null check.
    /// </summary>
    public static DataSyncResult CreateSuccess(
        string strategyName,
        string entityType,
        string entityId,
        int fieldsUpdated = 0,
        List<string> updatedFields = null)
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
    /// Leaves FieldsUpdated at 0 and HasChanges false; the exception is optional and may stay null.
    /// </summary>
    public static DataSyncResult Failure(
        string strategyName,
        string entityType,
        string entityId,
        string errorMessage,
        Exception exception = null)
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
    /// The message is built from the ID, so an entityId of "abc" gives "Entity with ID 'abc' not
    /// found".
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
