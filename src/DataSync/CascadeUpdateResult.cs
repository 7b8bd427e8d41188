namespace TorroZo.Services.DataSync;

/// <summary>
/// Result of a cascade update operation
/// </summary>
public class CascadeUpdateResult
{
    /// <summary>
    /// The entity that triggered the cascade
    /// </summary>
    public string SourceEntityType { get; set; } = "";

    /// <summary>
    /// The ID of the source entity
    /// </summary>
    public string SourceEntityId { get; set; } = "";

    /// <summary>
    /// Collection name of the source entity
    /// </summary>
    public string SourceCollectionName { get; set; } = "";

    /// <summary>
    /// List of entities that were refreshed through cascade updates
    /// </summary>
    public List<AffectedEntity> AffectedEntities { get; set; } = new();

    /// <summary>
    /// Whether the cascade operation was successful
    /// </summary>
    public bool Success { get; set; }

    /// <summary>
    /// Error message if the cascade failed
    /// </summary>
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Maximum depth achieved during cascade (for debugging)
    /// </summary>
    public int CascadeDepth { get; set; }

    /// <summary>
    /// Reason why cascade was stopped (if applicable)
    /// </summary>
    public string? StoppedReason { get; set; }
}

/// <summary>
/// Represents an entity that was affected by a cascade update
/// </summary>
public class AffectedEntity
{
    /// <summary>
    /// The type name of the affected entity
    /// </summary>
    public string EntityType { get; set; } = "";

    /// <summary>
    /// The ID of the affected entity
    /// </summary>
    public string EntityId { get; set; } = "";

    /// <summary>
    /// Collection name of the affected entity
    /// </summary>
    public string CollectionName { get; set; } = "";

    /// <summary>
    /// Whether the entity was successfully refreshed
    /// </summary>
    public bool Success { get; set; }

    /// <summary>
    /// Error message if refresh failed
    /// </summary>
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Depth level in the cascade hierarchy (0 = direct dependency)
    /// </summary>
    public int CascadeDepth { get; set; }

    /// <summary>
    /// Nested entities that were affected by this entity's cascade
    /// </summary>
    public List<AffectedEntity> NestedAffectedEntities { get; set; } = new();
}
