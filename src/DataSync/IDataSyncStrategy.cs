using TorroZo.Data;

namespace TorroZo.Services.DataSync;

/// <summary>
/// Interface for data synchronization strategies
/// Each strategy is responsible for refreshing denormalized fields for a specific entity type
/// </summary>
public interface IDataSyncStrategy
{
    /// <summary>
    /// Strategy name for identification and logging
    /// </summary>
    string StrategyName { get; }

    /// <summary>
    /// Entity type this strategy handles
    /// </summary>
    string EntityType { get; }

    /// <summary>
    /// Collection name this strategy operates on
    /// </summary>
    string CollectionName { get; }

    /// <summary>
    /// Whether this strategy is currently enabled
    /// </summary>
    bool IsEnabled { get; }

    /// <summary>
    /// Priority for execution order (lower numbers execute first)
    /// </summary>
    int Priority { get; }

    /// <summary>
    /// Execute data synchronization for a specific entity
    /// </summary>
    /// <param name="entityId">ID of the entity to sync</param>
    /// <param name="forceRefresh">Force refresh even if data is recent</param>
    /// <param name="fieldsToRefresh">Specific fields to refresh (null = all fields)</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Sync result with statistics</returns>
    Task<DataSyncResult> ExecuteAsync(
        string entityId, 
        bool forceRefresh = false, 
        string[]? fieldsToRefresh = null, 
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Check if this strategy can handle the given entity type
    /// </summary>
    bool CanHandle(string entityType);
}

/// <summary>
/// Type-safe version of IDataSyncStrategy
/// </summary>
/// <typeparam name="TEntity">Entity type this strategy handles</typeparam>
public interface IDataSyncStrategy<TEntity> where TEntity : BaseEntity
{
    /// <summary>
    /// Strategy name for identification and logging
    /// </summary>
    string StrategyName { get; }

    /// <summary>
    /// Entity type this strategy handles
    /// </summary>
    string EntityType { get; }

    /// <summary>
    /// Collection name this strategy operates on
    /// </summary>
    string CollectionName { get; }

    /// <summary>
    /// Whether this strategy is currently enabled
    /// </summary>
    bool IsEnabled { get; }

    /// <summary>
    /// Priority for execution order (lower numbers execute first)
    /// </summary>
    int Priority { get; }

    /// <summary>
    /// Execute data synchronization for a specific entity
    /// </summary>
    /// <param name="entityId">ID of the entity to sync</param>
    /// <param name="forceRefresh">Force refresh even if data is recent</param>
    /// <param name="fieldsToRefresh">Specific fields to refresh (null = all fields)</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Sync result with statistics</returns>
    Task<DataSyncResult> ExecuteAsync(
        string entityId, 
        bool forceRefresh = false, 
        string[]? fieldsToRefresh = null, 
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Check if this strategy can handle the given entity type
    /// </summary>
    bool CanHandle(string entityType);
}
