using TorroZo.Data;

namespace TorroZo.Common.Biz.Inventory;

/// <summary>
/// One change made to a stock record, with the order or shipment it was made for
/// </summary>
[DbCollection("biz_product_stock_operation_logs")]
public class ProductStockOperationLog : BaseEntity
{
    public DbObjectId ProductStockId { get; set; }
    public StockOperationType OperationType { get; set; }
    public decimal Volume { get; set; }
    public DbObjectId? SalesOrderId { get; set; }
    public DbObjectId? ShipmentId { get; set; }
}
