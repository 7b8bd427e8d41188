using TorroZo.Common.Biz.Products;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Repositories.Biz.Products;

/// <summary>
/// The merchants' catalogue products (collection biz_products)
/// </summary>
public class ProductRepository
{
    private readonly DbCentre _dbCentre;

    public ProductRepository(DbCentre dbCentre)
    {
        _dbCentre = dbCentre;
    }

    /// <summary>
    /// A page of the merchant's products matching the filters (null = no filter; the text is looked for, ignoring case,
    /// in the name, SKU and descriptions), sorted by the property named (Name by default); take &lt;= 0 means no limit
    /// </summary>
    public Task<List<Product>> SearchAsync(DbObjectId merchantId, string? search, ProductType? type, DbObjectId? categoryId,
        bool? stockControlEnabled, bool? forceOutOfStock, string? sortBy, bool ascending, int skip, int take)
    {
        var products = Filter(merchantId, search, type, categoryId, stockControlEnabled, forceOutOfStock)
            .OrderBy($"{(string.IsNullOrWhiteSpace(sortBy) ? nameof(Product.Name) : sortBy)} {(ascending ? "asc" : "desc")}, Id asc");
        if (skip > 0)
            products.Skip(skip);
        if (take > 0)
            products.Take(take);
        return products.ToListAsync();
    }

    /// <summary>How many of the merchant's products match the filters of SearchAsync</summary>
    public Task<long> CountAsync(DbObjectId merchantId, string? search, ProductType? type, DbObjectId? categoryId,
        bool? stockControlEnabled, bool? forceOutOfStock) =>
        Filter(merchantId, search, type, categoryId, stockControlEnabled, forceOutOfStock).CountAsync();

    public Task<Product?> GetByIdAsync(DbObjectId id, DbObjectId merchantId) =>
        _dbCentre.Products.Where(p => p.Id == id && p.OwnerMerchantId == merchantId).FirstOrDefaultAsync();

    public Task<Product?> GetBySkuAsync(string sku, DbObjectId merchantId) =>
        _dbCentre.Products.Where(p => p.Sku == sku && p.OwnerMerchantId == merchantId).FirstOrDefaultAsync();

    public async Task<Product?> CreateAsync(Product product)
    {
        if (product.CreatedOnUtc == default)
            product.CreatedOnUtc = DateTime.UtcNow;
        return await _dbCentre.Products.InsertOneAsync(product);
    }

    /// <summary>Writes the whole product over the merchant's stored one; null when there is none</summary>
    public async Task<Product?> UpdateAsync(Product product)
    {
        product.UpdatedOnUtc = DateTime.UtcNow;
        var updated = await _dbCentre.Products
            .Where(p => p.Id == product.Id && p.OwnerMerchantId == product.OwnerMerchantId)
            .UpdateOneAsync(product);
        return updated ? product : null;
    }

    public Task<bool> DeleteAsync(DbObjectId id, DbObjectId merchantId) =>
        _dbCentre.Products.Where(p => p.Id == id && p.OwnerMerchantId == merchantId).DeleteOneAsync();

    /// <summary>The merchant's products of the category, by name, at most limit</summary>
    public Task<List<Product>> GetByCategoryIdAsync(DbObjectId categoryId, DbObjectId merchantId, int limit)
    {
        var products = _dbCentre.Products.Where(p => p.OwnerMerchantId == merchantId && p.ProductCategoryId == categoryId)
            .OrderBy(p => p.Name);
        return (limit > 0 ? products.Take(limit) : products).ToListAsync();
    }

    /// <summary>The merchant's featured products, by name, at most limit</summary>
    public Task<List<Product>> GetFeaturedAsync(DbObjectId merchantId, int limit)
    {
        var products = _dbCentre.Products.Where(p => p.OwnerMerchantId == merchantId && p.IsFeatured).OrderBy(p => p.Name);
        return (limit > 0 ? products.Take(limit) : products).ToListAsync();
    }

    /// <summary>
    /// Products by merchant, statuses, categories and ids (a non-null empty id list matches nothing), sorted by Sort and
    /// at most PageSize (no limit when &lt;= 0). Without a Sort, products asked for by id come in the order of the ids
    /// (the engines pass ids in ranking order).
    /// </summary>
    public async Task<ProductCollection> GetProductsAsync(ProductQuery query)
    {
        var collection = new ProductCollection();
        if (query.ProductIds is { Length: 0 })
            return collection;
        var products = Query(_dbCentre, query);
        var byIdOrder = string.IsNullOrWhiteSpace(query.Sort) && query.ProductIds != null;
        if (!byIdOrder)
        {
            products.OrderBy(query.Sort);
            if (query.PageSize > 0)
                products.Take(query.PageSize);
        }
        var found = await products.ToListAsync();
        if (byIdOrder)
        {
            var position = query.ProductIds!.Select((id, i) => (id, i)).GroupBy(x => x.id).ToDictionary(g => g.Key, g => g.First().i);
            found = found.OrderBy(p => position[p.Id]).Take(query.PageSize > 0 ? query.PageSize : int.MaxValue).ToList();
        }
        collection.AddRange(found);
        return collection;
    }

    /// <summary>The products a ProductQuery names: merchant, statuses, categories and ids, each when given</summary>
    internal static MongoQuery<Product> Query(DbCentre dbCentre, ProductQuery query)
    {
        var products = dbCentre.Products;
        if (query.OwnerMerchantId is { IsEmpty: false } merchantId)
            products.Where(p => p.OwnerMerchantId == merchantId);
        if (query.Statuses?.Length > 0)
            products.Where(p => query.Statuses.Contains(p.Status));
        if (query.CategoryIds?.Length > 0)
        {
            var categoryIds = query.CategoryIds.Select(id => (DbObjectId?)id).ToArray();
            products.Where(p => categoryIds.Contains(p.ProductCategoryId));
        }
        if (query.ProductIds != null)
            products.Where(p => query.ProductIds.Contains(p.Id));
        return products;
    }

    private MongoQuery<Product> Filter(DbObjectId merchantId, string? search, ProductType? type, DbObjectId? categoryId,
        bool? stockControlEnabled, bool? forceOutOfStock)
    {
        var products = _dbCentre.Products.Where(p => p.OwnerMerchantId == merchantId);
        if (!string.IsNullOrWhiteSpace(search))
        {
            var text = search.Trim().ToLowerInvariant();
            products.Where(p => p.Name.ToLower().Contains(text) || p.Sku!.ToLower().Contains(text) ||
                                p.ShortDescription!.ToLower().Contains(text) || p.FullDescription!.ToLower().Contains(text));
        }
        if (type != null)
            products.Where(p => p.ProductType == type);
        if (categoryId != null)
            products.Where(p => p.ProductCategoryId == categoryId);
        if (stockControlEnabled != null)
            products.Where(p => p.StockControlEnabled == stockControlEnabled);
        if (forceOutOfStock != null)
            products.Where(p => p.ForceOutOfStock == forceOutOfStock);
        return products;
    }
}
