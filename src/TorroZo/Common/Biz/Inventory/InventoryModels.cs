/*
 * Kinds of stock operation, a plain list of stock records, and a query that selects stock by
 * product.
 */
namespace TorroZo.Common.Biz.Inventory;

public enum StockOperationType
{
    SalesOrdered,
    SalesOrderCommitted,
    SalesOrderCancelled,
    Restocked,
    ManualAdjustment
}

public class ProductStockCollection : List<ProductStock>
{
}

public class ProductStockQuery
{
    public DbObjectId ProductId { get; set; }
}
