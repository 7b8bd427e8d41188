using TorroZo.Common.Directory;

namespace TorroZo.Data.Repositories.Directory;

/// <summary>
/// A merchant's category trees: each category points to its parent by ParentId (none for a root)
/// </summary>
public class CategoryRepository<T> where T : CategoryData
{
    private readonly DbCentre _dbCentre;

    public CategoryRepository(DbCentre dbCentre)
    {
        _dbCentre = dbCentre;
    }

    /// <summary>The merchant's categories of the purpose (any purpose when null), by SortOrder</summary>
    public Task<List<Category<T>>> GetAllAsync(DbObjectId merchantId, string? purpose)
    {
        var query = _dbCentre.GetQuery<Category<T>>().Where(c => c.OwnerMerchantId == merchantId);
        if (purpose != null)
            query.Where(c => c.Purpose == purpose);
        return query.OrderBy(c => c.SortOrder).ToListAsync();
    }

    /// <summary>The children of the parent, or the roots when the parent is null; any purpose when it is null</summary>
    public Task<List<Category<T>>> GetByParentIdAsync(DbObjectId merchantId, DbObjectId? parentId, string? purpose)
    {
        var query = _dbCentre.GetQuery<Category<T>>().Where(c => c.OwnerMerchantId == merchantId);
        if (parentId == null || parentId.Value.IsEmpty)
            query.Where(c => c.ParentId == null);
        else
            query.Where(c => c.ParentId == parentId);
        if (purpose != null)
            query.Where(c => c.Purpose == purpose);
        return query.OrderBy(c => c.SortOrder).ToListAsync();
    }

    public Task<Category<T>?> GetByIdAsync(DbObjectId id, DbObjectId merchantId) =>
        _dbCentre.GetQuery<Category<T>>().Where(c => c.Id == id && c.OwnerMerchantId == merchantId).FirstOrDefaultAsync();

    /// <summary>The category's ancestors from the root down, then the category itself; empty when it is not found</summary>
    public async Task<List<Category<T>>> GetCategoryWithAncestorsAsync(DbObjectId id, DbObjectId merchantId)
    {
        var byId = (await GetAllAsync(merchantId, null)).ToDictionary(c => c.Id);
        var path = new List<Category<T>>();
        for (var current = byId.GetValueOrDefault(id); current != null && !path.Contains(current);
             current = current.ParentId is { IsEmpty: false } parentId ? byId.GetValueOrDefault(parentId) : null)
            path.Insert(0, current);
        return path;
    }

    /// <summary>Every category below this one, level by level</summary>
    public async Task<List<Category<T>>> GetDescendantsAsync(DbObjectId id, DbObjectId merchantId)
    {
        var children = (await GetAllAsync(merchantId, null)).Where(c => c.ParentId is { IsEmpty: false })
            .ToLookup(c => c.ParentId!.Value);
        var descendants = new List<Category<T>>();
        var seen = new HashSet<DbObjectId> { id };
        var parents = new Queue<DbObjectId>([id]);
        while (parents.Count > 0)
            foreach (var child in children[parents.Dequeue()].Where(c => seen.Add(c.Id)))
            {
                descendants.Add(child);
                parents.Enqueue(child.Id);
            }
        return descendants;
    }

    public async Task<Category<T>?> CreateAsync(Category<T> category)
    {
        if (category.CreatedOnUtc == default)
            category.CreatedOnUtc = DateTime.UtcNow;
        return await _dbCentre.GetQuery<Category<T>>().InsertOneAsync(category);
    }

    /// <summary>Writes the whole category over the merchant's stored one; null when there is none</summary>
    public async Task<Category<T>?> UpdateAsync(Category<T> category)
    {
        category.UpdatedOnUtc = DateTime.UtcNow;
        return await _dbCentre.GetQuery<Category<T>>()
            .Where(c => c.Id == category.Id && c.OwnerMerchantId == category.OwnerMerchantId)
            .UpdateOneAsync(category) ? category : null;
    }

    public Task<bool> DeleteAsync(DbObjectId id, DbObjectId merchantId) =>
        _dbCentre.GetQuery<Category<T>>().Where(c => c.Id == id && c.OwnerMerchantId == merchantId).DeleteOneAsync();
}
