using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using Microsoft.Extensions.Configuration;
using TorroZo.Common.Storage;

namespace TorroZo.Data.Repositories.Storage;

/// <summary>
/// File items: metadata in MongoDB, content in the S3 bucket under the item's id. The bucket and its endpoint come from
/// the configuration section Storage:S3 (ServiceURL, BucketName, AccessKey, SecretKey, ForcePathStyle)
/// </summary>
public class FileItemRepository
{
    private readonly DbCentre _dbCentre;
    private readonly AmazonS3Client _s3;
    private readonly string? _bucketName;

    public FileItemRepository(DbCentre dbCentre, IConfiguration configuration)
    {
        _dbCentre = dbCentre;
        var section = configuration.GetSection("Storage:S3");
        _bucketName = section["BucketName"];
        _s3 = new AmazonS3Client(new BasicAWSCredentials(section["AccessKey"], section["SecretKey"]), new AmazonS3Config
        {
            ServiceURL = section["ServiceURL"],
            ForcePathStyle = section.GetValue<bool>("ForcePathStyle"),
            RequestChecksumCalculation = RequestChecksumCalculation.WHEN_REQUIRED,
            ResponseChecksumValidation = ResponseChecksumValidation.WHEN_REQUIRED
        });
    }

    public Task<FileItem?> GetFileItemAsync(DbObjectId id) =>
        _dbCentre.GetQuery<FileItem>().Where(f => f.Id == id).FirstOrDefaultAsync();

    /// <summary>The merchant's active file of the storage type at the path</summary>
    public Task<FileItem?> GetFileItemByPathAsync(DbObjectId merchantId, StorageType storageType, string path) =>
        _dbCentre.GetQuery<FileItem>().Where(f => f.OwnerMerchantId == merchantId && f.StorageType == storageType &&
                                                 f.DirectAccessPath == path && f.Status == EntityStatus.Active)
            .FirstOrDefaultAsync();

    /// <summary>A page (PageSize 0 or less: all) of the merchant's active files of the storage type, newest first</summary>
    public async Task<FileItemCollection> GetFileItemsAsync(FileItemQuery query)
    {
        var find = _dbCentre.GetQuery<FileItem>().Where(f => f.OwnerMerchantId == query.OwnerMerchantId &&
                                                            f.StorageType == query.StorageType && f.Status == EntityStatus.Active)
            .OrderByDescending(f => f.CreatedOnUtc).OrderByDescending(f => f.Id);
        if (query.PageSize > 0)
            find.Skip(query.PageIndex * query.PageSize).Take(query.PageSize);
        var items = new FileItemCollection();
        items.AddRange(await find.ToListAsync());
        return items;
    }

    /// <summary>Stores the content under a new id, then the metadata</summary>
    public async Task<FileItem?> CreateFileItemAsync(FileItem fileItem, Stream data)
    {
        if (fileItem.Id.IsEmpty)
            fileItem.Id = DbObjectId.NewId();
        if (fileItem.CreatedOnUtc == default)
            fileItem.CreatedOnUtc = DateTime.UtcNow;
        if (fileItem.LastTimeModifiedUtc == default)
            fileItem.LastTimeModifiedUtc = fileItem.CreatedOnUtc;
        await PutContentAsync(fileItem, data);
        return await _dbCentre.GetQuery<FileItem>().InsertOneAsync(fileItem);
    }

    /// <summary>Replaces the stored metadata, and the content when data is given; null when the item is not stored</summary>
    public async Task<FileItem?> UpdateFileItemAsync(FileItem fileItem, Stream? data)
    {
        if (!await _dbCentre.GetQuery<FileItem>().Where(f => f.Id == fileItem.Id).AnyAsync())
            return null;
        fileItem.UpdatedOnUtc = DateTime.UtcNow;
        if (data != null)
        {
            fileItem.LastTimeModifiedUtc = fileItem.UpdatedOnUtc.Value;
            await PutContentAsync(fileItem, data);
        }
        return await _dbCentre.GetQuery<FileItem>().Where(f => f.Id == fileItem.Id).UpdateOneAsync(fileItem) ? fileItem : null;
    }

    private async Task PutContentAsync(FileItem fileItem, Stream data)
    {
        fileItem.Size = data.Length;
        await _s3.PutObjectAsync(new PutObjectRequest
        {
            BucketName = _bucketName,
            Key = fileItem.Id.ToString(),
            InputStream = data,
            ContentType = fileItem.ContentType,
            AutoCloseStream = false,
            UseChunkEncoding = false // s3rver stores aws-chunked bodies as sent
        });
    }
}
