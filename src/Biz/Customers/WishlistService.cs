/*
 * Keeps each customer's wishlist as cart items tagged CartType.Wishlist, so every repository call
 * carries the customer id, the merchant id and that cart type. Adding is idempotent per product:
 * an existing entry is returned, and only a new entry needs the product lookup. Listing pages in
 * memory over the whole wishlist. Removal checks that the item belongs to the caller's wishlist
 * before deleting it.
 */
using TorroZo.Common;
using TorroZo.Common.Biz.Customers;
using TorroZo.Common.Biz.Products;
using TorroZo.Common.Websites;
using TorroZo.Data.Repositories.Websites;
using TorroZo.Services.Biz.Products;
using Microsoft.Extensions.Logging;

namespace TorroZo.Services.Biz.Customers;

public class WishlistService : IOEliteService
{
    private readonly CartItemRepository cartItemRepository;
    private readonly ProductService productService;
    private readonly PriceService priceService;

    public WishlistService(
        ILogger<WishlistService> logger,
        CartItemRepository cartItemRepository,
        ProductService productService,
        PriceService priceService)
    {
        this.cartItemRepository = cartItemRepository;
        this.productService = productService;
        this.priceService = priceService;
    }

    public async Task<WishlistItemResponse> AddItemAsync(AddToWishlistRequest request, DbObjectId merchantId, DbObjectId customerId)
    {
        var existing = await cartItemRepository.FindExistingItemAsync(
            customerId,
            merchantId,
            request.ProductId,
            null,
            CartType.Wishlist);

        // A product that is already on the wishlist returns the existing entry, so a repeated add
        // does not create a second entry or raise the quantity.
        if (existing != null)
        {
            return MapToResponse(existing);
        }

        var product = await productService.GetByIdAsync(request.ProductId, merchantId);
        if (product == null)
        {
            throw new InvalidOperationException("Product not found");
        }

        // The product name and its selling price are copied at add time; a product without a
        // selling price is reported with ProductPrice 0.
        var prices = await priceService.GetPricesAsync(new PriceQuery { ProductId = request.ProductId });
        var newItem = new CartItem
        {
            MerchantId = merchantId,
            UserId = customerId,
            ProductId = request.ProductId,
            CartType = CartType.Wishlist,
            Quantity = 1,
            ProductName = product.Name,
            Price = prices.FirstOrDefault(p => p.PricePurpose == PricePurpose.Selling && p.ProductVariantId == null)
        };
        var created = await cartItemRepository.CreateAsync(newItem);

        if (created == null)
        {
            throw new InvalidOperationException("Failed to create wishlist item");
        }

        return MapToResponse(created);
    }

    public async Task<(List<WishlistItemResponse>, int)> ListItemsAsync(ListWishlistRequest request, DbObjectId merchantId, DbObjectId customerId)
    {
        var allItems = await cartItemRepository.GetByUserIdAsync(customerId, merchantId, CartType.Wishlist);
        // Page is 1-based: Page 2 with PageSize 10 gives skip 10 and items 11 to 20, while the
        // returned count is the size of the whole wishlist. Page 0 gives a negative skip, which
        // Skip treats as zero.
        var skip = (request.Page - 1) * request.PageSize;
        var items = allItems
            .Skip(skip)
            .Take(request.PageSize)
            .ToList()
            .Select(item => MapToResponse(item))
            .ToList();

        return (items, allItems.Count);
    }

    public async Task<bool> RemoveItemAsync(DbObjectId itemId, DbObjectId merchantId, DbObjectId customerId)
    {
        var item = await cartItemRepository.GetByIdAsync(itemId, merchantId);
        // A missing item, another customer's item and a non-wishlist cart item all raise the same
        // exception, so the caller cannot tell these cases apart.
        if (item == null || item.UserId != customerId || item.CartType != CartType.Wishlist)
        {
            throw new UnauthorizedAccessException("Wishlist item not found or access denied");
        }

        return await cartItemRepository.DeleteAsync(itemId, merchantId);
    }

    public async Task<bool> ClearWishlistAsync(DbObjectId merchantId, DbObjectId customerId)
    {
        return await cartItemRepository.ClearCartAsync(customerId, merchantId, CartType.Wishlist);
    }

    private static WishlistItemResponse MapToResponse(CartItem item)
    {
        return new WishlistItemResponse
        {
            Id = item.Id,
            CustomerId = item.UserId ?? DbObjectId.Empty,
            ProductId = item.ProductId ?? DbObjectId.Empty,
            ProductName = item.ProductName ?? string.Empty,
            ProductPrice = item.Price?.UnitPrice ?? 0m,
            Notes = null,
            AddedOnUtc = item.AddedOnUtc
        };
    }
}
