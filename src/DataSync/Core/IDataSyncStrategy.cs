namespace TorroZo.Services.DataSync.Core;

/// <summary>
/// Defines a strategy for syncing data from external sources into MongoDB collections
/// Each entity type should have its own strategy implementation
/// 
/// To add a new sync strategy:
/// 1. Implement this interface
/// 2. Register it in DI container
/// 3. The orchestrator will automatically discover and use it
/// </summary>
/// <typeparam name="TEntity">The entity type being synced</typeparam>
public interface IDataSyncStrategy<TEntity> where TEntity : BaseEntity
{
    /// <summary>
    /// Unique identifier for this strategy (e.g., "StSupplier_Zoho_To_MongoDB")
    /// </summary>
    string StrategyName { get; }
    
    /// <summary>
    /// The entity type this strategy handles (e.g., "Supplier", "SalesOrder", "Customer")
    /// </summary>
    string EntityType { get; }
    
    /// <summary>
    /// MongoDB collection name where synced data will be stored
    /// </summary>
    string CollectionName { get; }
    
    /// <summary>
    /// Whether this strategy is currently enabled
    /// </summary>
    bool IsEnabled { get; }
    
    /// <summary>
    /// Execute the sync operation to fetch and update data from source system
    /// </summary>
    /// <param name="entityId">ID of the entity to sync</param>
    /// <param name="forceRefresh">If true, force refresh even if TTL hasn't expired</param>
    /// <param name="fieldsToRefresh">Specific fields to refresh, or null to refresh all</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Result containing synced entity and metadata</returns>
    Task<DataSyncResult> ExecuteAsync(
        string entityId,
        bool forceRefresh = false,
        string[] fieldsToRefresh = null,
        CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Check if this strategy can handle the given entity type
    /// </summary>
    bool CanHandle(string entityType);
    
    /// <summary>
    /// Execution priority - higher values execute first when multiple strategies exist
    /// </summary>
    int Priority { get; }
}

/// <summary>
/// Non-generic base interface for collection
/// </summary>
public interface IDataSyncStrategy
{
    string StrategyName { get; }
    string EntityType { get; }
    string CollectionName { get; }
    bool IsEnabled { get; }
    int Priority { get; }
    
    bool CanHandle(string entityType);
    
    Task<DataSyncResult> ExecuteAsync(
        string entityId,
        bool forceRefresh = false,
        string[] fieldsToRefresh = null,
        CancellationToken cancellationToken = default);
}
