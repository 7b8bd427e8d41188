using TorroZo.Data;

namespace TorroZo.Common.Storage;

/// <summary>
/// A stored file's metadata; its content lies in the blob store under Id
/// </summary>
[DbCollection("file_items")]
public class FileItem : BaseEntity
{
    public DbObjectId OwnerMerchantId { get; set; }
    public StorageType StorageType { get; set; }
    public string? DirectAccessPath { get; set; }
    public string? FileName { get; set; }
    public string? ContentType { get; set; }
    public long Size { get; set; }
    public DateTime LastTimeModifiedUtc { get; set; }
    public EntityStatus Status { get; set; }
}
