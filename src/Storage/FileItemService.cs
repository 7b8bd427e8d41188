/*
 * Wraps the file item repository with guard checks, so an empty id, null item or empty stream
 * yields null, false or an empty collection without reaching the repository. Deletion is a soft
 * delete: it reads the item through GetFileItemByIdAsync, marks it Inactive with a new UTC
 * modified time, and saves it through the repository's update call with no new data, so the record
 * stays in storage.
 */
using TorroZo.Common;
using TorroZo.Common.Storage;
using TorroZo.Data.Repositories.Storage;

namespace TorroZo.Services.Storage;

public class FileItemService : IOEliteService
{
    private readonly FileItemRepository _repository;

    public FileItemService(FileItemRepository fileItemRepository) => 
        _repository = fileItemRepository;

    public async Task<FileItem?> GetFileItemByIdAsync(DbObjectId fileId)
    {
        if(fileId.IsNullOrEmpty())
            return null;
        return await _repository.GetFileItemAsync(fileId);
    }
        

    public async Task<FileItemCollection> GetFileItemsByFolderAsync(
        DbObjectId merchantId, 
        StorageType storageType, 
        int pageIndex = 0, 
        int pageSize = 20)
    {
        // An empty merchant id gives an empty collection rather than null, so callers can iterate
        // the result without a null check.
        if(merchantId.IsNullOrEmpty())
            return new FileItemCollection();
        
        var query = new FileItemQuery
        {
            OwnerMerchantId = merchantId,
            StorageType = storageType,
            PageIndex = pageIndex,
            PageSize = pageSize,
        };
        
        return await _repository.GetFileItemsAsync(query);
    }

    public async Task<FileItem?> CreateFileItemAsync(FileItem fileItem, Stream data)
    {
        // A zero-length stream is refused along with null inputs, so no item is created for empty
        // content.
        if(fileItem is null || data == null || data.Length <= 0)
            return null;
        
        return await _repository.CreateFileItemAsync(fileItem, data);
    }

    public async Task<FileItem?> UpdateFileItemAsync(FileItem fileItem, Stream? data = null)
    {
        // An item without an id cannot be matched to a stored record, so it is refused before the
        // repository is called.
        if(fileItem == null || fileItem.Id.IsNullOrEmpty())
            return null;
        
        return await _repository.UpdateFileItemAsync(fileItem, data);
    }

    public async Task<bool> DeleteFileItemAsync(DbObjectId fileId)
    {
        if(fileId.IsNullOrEmpty())
            return false;
        
        // Soft delete by updating status to Inactive
        var fileItem = await GetFileItemByIdAsync(fileId);
        if (fileItem == null)
            return false;
            
        fileItem.Status = Common.EntityStatus.Inactive;
        fileItem.LastTimeModifiedUtc = DateTime.UtcNow;
        // Success means only that the repository returned an item; the record is kept with its
        // Inactive status.
        return await _repository.UpdateFileItemAsync(fileItem, null) != null;
    }

    public async Task<FileItem?> GetFileItemByPathAsync(DbObjectId merchantId, StorageType storageType, string directAccessPath)
    {
        // All three parts form the lookup key, and a missing merchant id or path returns null.
        if(merchantId.IsNullOrEmpty() || string.IsNullOrEmpty(directAccessPath))
            return null;
        
        return await _repository.GetFileItemByPathAsync(merchantId, storageType, directAccessPath);
    }
}
