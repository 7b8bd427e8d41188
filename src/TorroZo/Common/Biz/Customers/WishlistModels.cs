/*
 * Wishlist shapes: adding an item takes only a product id, listing defaults to page 1 with 20
 * items, and each item response carries the product's name and price next to the ids.
 */
namespace TorroZo.Common.Biz.Customers;

public class AddToWishlistRequest
{
    public DbObjectId ProductId { get; set; }
}

public class ListWishlistRequest
{
    public int Page { get; set; } = 1;
    public int PageSize { get; set; } = 20;
}

public class WishlistItemResponse
{
    public DbObjectId Id { get; set; }
    public DbObjectId CustomerId { get; set; }
    public DbObjectId ProductId { get; set; }
    public string ProductName { get; set; } = string.Empty;
    public decimal ProductPrice { get; set; }
    public string? Notes { get; set; }
    public DateTime AddedOnUtc { get; set; }
}
