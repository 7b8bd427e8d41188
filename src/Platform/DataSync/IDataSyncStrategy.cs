using TorroZo.Services.Platform.DataSync.Core;

namespace TorroZo.Services.Platform.DataSync;

/// <summary>
/// A strategy that re-synchronizes the denormalized fields of one entity type
/// </summary>
public interface IDataSyncStrategy
{
    string StrategyName { get; }
    string EntityType { get; }
    string CollectionName { get; }
    bool IsEnabled { get; }
    int Priority { get; }
    Task<DataSyncResult> ExecuteAsync(string entityId, bool forceRefresh = false, string[]? fieldsToRefresh = null,
        CancellationToken cancellationToken = default);
    bool CanHandle(string entityType);
}

/// <summary>
/// A strategy for one compile-time entity type
/// </summary>
public interface IDataSyncStrategy<TEntity> : IDataSyncStrategy where TEntity : BaseEntity
{
}
