namespace TorroZo.Common.Storage;

public enum StorageType
{
    Media,
    Document,
    Private
}

public class FileItemCollection : List<FileItem>
{
}

/// <summary>A merchant's active files of one storage type, a page at a time</summary>
public class FileItemQuery
{
    public DbObjectId OwnerMerchantId { get; set; }
    public StorageType StorageType { get; set; }
    public int PageIndex { get; set; }
    public int PageSize { get; set; }
}

public class ProductMediaCollection : List<ProductMedia>
{
}

public class ProductMediaQuery
{
    public long ProductId { get; set; }
}
