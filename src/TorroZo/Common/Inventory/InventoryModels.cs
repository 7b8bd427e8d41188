/*
 * A stock-level list type and the query that selects one product's stock for an account.
 */
namespace TorroZo.Common.Inventory;

public class ProductStockCollection : List<ProductStockLevel>
{
}

public class ProductStockQuery
{
    public long AccountId { get; set; }
    public long ProductId { get; set; }
}
