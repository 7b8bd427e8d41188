using TorroZo.Common.Biz.Products;
using TorroZo.Data;

namespace TorroZo.Common.Websites;

/// <summary>
/// A line of a user's cart or wishlist with a merchant
/// </summary>
[DbCollection("cart_items")]
public class CartItem : BaseEntity
{
    public DbObjectId MerchantId { get; set; }
    public DbObjectId? UserId { get; set; }
    public CartType CartType { get; set; }
    public DbObjectId? ProductId { get; set; }
    public DbObjectId? ProductVariantId { get; set; }
    public string? ProductName { get; set; }
    public string? ProductVariantName { get; set; }
    public int Quantity { get; set; }
    public Price? Price { get; set; }
    public DateTime AddedOnUtc { get; set; }
}
