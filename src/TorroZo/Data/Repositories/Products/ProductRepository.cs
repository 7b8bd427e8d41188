/*
 * Reads products, their attribute values and variants, and a customer's orders, and folds those
 * orders into a per-product purchase history. GetProductsAsync adds one filter per criterion given
 * and pages in the database. The history method loads the customer's orders and flattens them into
 * order lines. It then loads the products bought through GetProductsAsync and groups the lines per
 * product. Variant reads go to a new ProductVariantRepository on the same database centre.
 */
using TorroZo.Common.Products;

namespace TorroZo.Data.Repositories.Products;

public class ProductRepository
{
    private readonly DbCentre _dbCentre;

    public ProductRepository(DbCentre dbCentre)
    {
        _dbCentre = dbCentre;
    }

    /// <summary>Products by legacy ids (none match an empty list), categories, statuses and account, sorted and paged</summary>
    public async Task<ProductCollection> GetProductsAsync(ProductQuery query)
    {
        var products = _dbCentre.GetQuery<Product>();
        // A non-null but empty ProductIds matches nothing. The other list filters are skipped when
        // empty.
        if (query.ProductIds != null)
            products.Where(p => query.ProductIds.Contains(p.LegacyId));
        if (query.CategoryIds?.Length > 0)
            products.Where(p => query.CategoryIds.Contains(p.ProductCategoryId));
        if (query.Statuses?.Length > 0)
            products.Where(p => query.Statuses.Contains(p.Status));
        // An AccountId of 0 or less keeps products of every account.
        if (query.AccountId > 0)
            products.Where(p => p.AccountId == query.AccountId);
        products.OrderBy(query.Sort);
        // PageIndex counts from 0; a PageSize of 0 or less returns every match.
        if (query.PageSize > 0)
            products.Skip(query.PageIndex * query.PageSize).Take(query.PageSize);
        var collection = new ProductCollection();
        collection.AddRange(await products.ToListAsync());
        return collection;
    }

    public async Task<ProductAttributeValueCollection> GetProductAttributeValuesAsync(ProductAttributeValueQuery query)
    {
        var collection = new ProductAttributeValueCollection();
        collection.AddRange(await _dbCentre.GetQuery<ProductAttributeValue>().Where(v => v.ProductId == query.ProductId).ToListAsync());
        return collection;
    }

    public Task<ProductVariantCollection> GetProductVariantsAsync(ProductVariantQuery query) =>
        new ProductVariantRepository(_dbCentre).GetProductVariantsAsync(query);

    /// <summary>
    /// Newest first by CreatedOnUtc; empty when the customer has no orders.
    /// </summary>
    public async Task<List<CustomerOrder>> GetCustomerSalesOrdersAsync(long customerId) =>
        await _dbCentre.GetQuery<CustomerOrder>().Where(o => o.CustomerId == customerId).OrderByDescending(o => o.CreatedOnUtc).ToListAsync();

    /// <summary>A customer's orders folded into one row per product bought</summary>
    public async Task<CustomerPurchaseHistoryData> GetCustomerPurchaseHistoryOptimizedAsync(long customerId)
    {
        var orders = await GetCustomerSalesOrdersAsync(customerId);
        // Each line keeps its order so that distinct orders and the latest date can be taken per
        // product.
        var lines = orders.SelectMany(o => o.OrderItems.Select(item => (Order: o, Item: item))).ToList();
        var productIds = lines.Select(l => l.Item.ProductId).Distinct().ToArray();
        // With no orders the id array is empty, which matches no product rather than all.
        // ToDictionary needs the returned LegacyIds to be distinct.
        var products = (await GetProductsAsync(new ProductQuery { ProductIds = productIds })).ToDictionary(p => p.LegacyId);
        var history = new CustomerPurchaseHistoryData();
        // Example: product 7 bought with quantity 2 at 5.00 in order A and quantity 3 at 4.00 in
        // order B gives OrderCount 2, TotalQuantity 5, TotalSpent 22.00 and the later order's
        // date. A product that was not found gives category 0 and a null brand.
        history.PurchaseData.AddRange(lines.GroupBy(l => l.Item.ProductId).Select(g => new CustomerPurchaseData
        {
            ProductId = g.Key,
            ProductCategoryId = products.GetValueOrDefault(g.Key)?.ProductCategoryId ?? 0,
            BrandName = products.GetValueOrDefault(g.Key)?.BrandName,
            OrderCount = g.Select(l => l.Order.Id).Distinct().Count(),
            TotalQuantity = (int)g.Sum(l => l.Item.Quantity),
            TotalSpent = g.Sum(l => l.Item.Quantity * l.Item.UnitPriceExclTax),
            LastPurchaseDate = g.Max(l => l.Order.CreatedOnUtc)
        }));
        return history;
    }
}
