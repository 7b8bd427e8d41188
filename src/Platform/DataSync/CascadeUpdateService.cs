namespace TorroZo.Services.Platform.DataSync;

/// <summary>
/// Cascade updates for the platform strategies: re-syncs the entities that denormalize from the updated collection
/// through the data-sync cascade service, reported in the platform result shape
/// </summary>
public class CascadeUpdateService<T> where T : TorroZo.Data.DbCentre
{
    private readonly TorroZo.Services.DataSync.CascadeUpdateService<T> _cascadeUpdateService;

    public CascadeUpdateService(TorroZo.Services.DataSync.CascadeUpdateService<T> cascadeUpdateService)
    {
        _cascadeUpdateService = cascadeUpdateService;
    }

    /// <summary>parentUpdateId ("Type:Id") is taken as already visited, so the cascade does not come back to it</summary>
    public async Task<CascadeUpdateResult> TriggerCascadeUpdatesAsync(string entityType, string entityId, string collectionName,
        int cascadeLevel = 0, string? parentUpdateId = null, CancellationToken cancellationToken = default)
    {
        var result = await _cascadeUpdateService.TriggerCascadeUpdatesAsync(entityType, entityId, collectionName, cascadeLevel,
            parentUpdateId == null ? null : new HashSet<string> { parentUpdateId }, cancellationToken);
        return new CascadeUpdateResult
        {
            Success = result.Success,
            ErrorMessage = result.ErrorMessage,
            SourceEntityType = result.SourceEntityType,
            SourceEntityId = result.SourceEntityId,
            SourceCollectionName = result.SourceCollectionName,
            AffectedEntities = result.AffectedEntities.Select(ToAffectedEntity).ToList(),
            CascadeDepth = result.CascadeDepth,
            StoppedReason = result.StoppedReason
        };
    }

    private static AffectedEntity ToAffectedEntity(TorroZo.Services.DataSync.AffectedEntity entity) => new()
    {
        Success = entity.Success,
        ErrorMessage = entity.ErrorMessage,
        EntityType = entity.EntityType,
        EntityId = entity.EntityId,
        CollectionName = entity.CollectionName,
        CascadeDepth = entity.CascadeDepth,
        NestedAffectedEntities = entity.NestedAffectedEntities.Select(ToAffectedEntity).ToList()
    };
}
