namespace TorroZo.Services.DataSync;

/// <summary>
/// Information about a denormalized field for cascade update tracking
/// </summary>
public class DenormalizedFieldInfo
{
    public string PropertyName { get; set; } = "";
    public string SourceCollectionName { get; set; } = "";
    public string ReferenceFieldName { get; set; } = "";
    public string? CollectionReference { get; set; }
    public bool CascadeUpdate { get; set; }
}
