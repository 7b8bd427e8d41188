/*
 * Data shapes for cascade synchronisation: a dependent collection with its denormalized fields,
 * each field naming the source collection and reference it copies from, and the result of a
 * cascade run. An AffectedEntity can hold further AffectedEntity entries, so a cascade result
 * forms a tree, and every node carries its own CascadeDepth and success state.
 */
namespace TorroZo.Services.Platform.DataSync;

public class DependentEntityInfo
{
    public string CollectionName { get; set; } = "";
    public Type? EntityType { get; set; }
    public List<DenormalizedFieldInfo> DenormalizedFields { get; set; } = new();
}

public class DenormalizedFieldInfo
{
    public string SourceCollectionName { get; set; } = "";
    public string PropertyName { get; set; } = "";
    public string ReferenceFieldName { get; set; } = "";
    public string? CollectionReference { get; set; }
    public bool CascadeUpdate { get; set; }
}

public class CascadeUpdateResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public string SourceEntityType { get; set; } = "";
    public string SourceEntityId { get; set; } = "";
    public string SourceCollectionName { get; set; } = "";
    public List<AffectedEntity> AffectedEntities { get; set; } = new();
    public int CascadeDepth { get; set; }
    public string? StoppedReason { get; set; }
}

public class AffectedEntity
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public string EntityType { get; set; } = "";
    public string EntityId { get; set; } = "";
    public string CollectionName { get; set; } = "";
    public int CascadeDepth { get; set; }
    /// <summary>
    /// Starts as an empty list but is nullable, so code walking the tree should allow for null.
    /// </summary>
    public List<AffectedEntity>? NestedAffectedEntities { get; set; } = new();
}
