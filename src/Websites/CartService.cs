/*
 * Manages a shopper's cart per user and merchant. GetCartAsync joins the stored cart items with
 * product and stock lookups into a CartAggregate with subtotal, tax, shipping and total. Add,
 * update and remove first write through the cart repository, then return a freshly rebuilt
 * aggregate from GetCartAsync. Items with no product id, or whose product no longer resolves, are
 * skipped and add nothing to the totals. An item's price is chosen once, when it is first added,
 * and is reused when its quantity changes later.
 */
using TorroZo.Common;
using TorroZo.Common.Biz.Products;
using TorroZo.Common.Websites;
using TorroZo.Data.Repositories.Websites;
using TorroZo.Services.Biz.Inventory;
using TorroZo.Services.Biz.Products;

namespace TorroZo.Services.Websites;

public class CartService : IOEliteService
{
    private readonly CartItemRepository _cartRepository;
    private readonly ProductService _productService;
    private readonly ProductStockService _productStockService;
    private readonly PriceService _priceService;

    public CartService(CartItemRepository cartItemRepository, 
                      ProductService productService,
                      ProductStockService productStockService,
                      PriceService priceService)
    {
        _cartRepository = cartItemRepository;
        _productService = productService;
        _productStockService = productStockService;
        _priceService = priceService;
    }

    /// <summary>
    /// Each item costs two awaited lookups, one for the product and one for stock, made one after
    /// another, so the time taken grows with the number of items.
    /// </summary>
    public async Task<CartAggregate> GetCartAsync(DbObjectId userId, DbObjectId merchantId)
    {
        var cartItems = await _cartRepository.GetByUserIdAsync(userId, merchantId, CartType.Cart);
        var cartItemDtos = new List<CartItemDto>();
        decimal subtotal = 0;
        int totalQuantity = 0;

        foreach (var item in cartItems)
        {
            if (!item.ProductId.HasValue) continue;
            
            var product = await _productService.GetByIdAsync(item.ProductId.Value, merchantId);
            if (product == null) continue;
            
            var stock = await _productStockService.GetStockLevelAsync(item.ProductId.Value, item.ProductVariantId, merchantId);
            // The unit price comes from the price stored on the cart item; an item with no stored
            // price counts as 0. For example, a quantity of 3 at 4.50 gives a line total of 13.50.
            var unitPrice = item.Price?.UnitPrice ?? 0;
            var totalPrice = unitPrice * item.Quantity;
            var productImage = string.Empty;

            // With no stock record, the lifted comparison against null gives IsInStock false and
            // MaxQuantity 0; the available quantity is cast to int for MaxQuantity.
            cartItemDtos.Add(new CartItemDto
            {
                Id = item.Id.ToString(),
                ProductId = item.ProductId?.ToString() ?? string.Empty,
                ProductName = item.ProductName ?? product.Name ?? "Unknown",
                ProductImage = productImage,
                VariantId = item.ProductVariantId?.ToString(),
                VariantName = item.ProductVariantName,
                Quantity = item.Quantity,
                UnitPrice = unitPrice,
                TotalPrice = totalPrice,
                IsInStock = stock?.AvailableQuantity >= item.Quantity,
                MaxQuantity = (int)(stock?.AvailableQuantity ?? 0)
            });

            subtotal += totalPrice;
            totalQuantity += item.Quantity;
        }

        // Tax is a flat 8% of the subtotal, so a subtotal of 40 gives 3.20.
        var taxAmount = subtotal * 0.08m; // 8% tax rate
        // Shipping is free only when the subtotal is strictly over 50 or the cart is empty. A
        // subtotal of exactly 50 still pays 5.99, and a subtotal of 40 gives a total of 40 + 3.20
        // + 5.99 = 49.19.
        var shippingAmount = subtotal > 50 || cartItemDtos.Count == 0 ? 0 : 5.99m; // Free shipping over $50
        
        return new CartAggregate
        {
            CustomerId = userId,
            Items = cartItemDtos,
            TotalItems = totalQuantity,
            Subtotal = subtotal,
            TaxAmount = taxAmount,
            ShippingAmount = shippingAmount,
            TotalPrice = subtotal + taxAmount + shippingAmount,
            Currency = "USD",
            LastUpdated = cartItems.Any() ? cartItems.Max(c => c.AddedOnUtc) : DateTime.UtcNow
        };
    }

    public async Task<CartAggregate> AddToCartAsync(DbObjectId userId, DbObjectId merchantId, DbObjectId productId, DbObjectId? variantId, int quantity)
    {
        var existingItem = await _cartRepository.FindExistingItemAsync(userId, merchantId, productId, variantId, CartType.Cart);
        
        // A line that matches on user, merchant, product and variant just gains quantity and keeps
        // its stored price; the product is not looked up again.
        if (existingItem != null)
        {
            // Update existing item quantity
            existingItem.Quantity += quantity;
            await _cartRepository.UpdateAsync(existingItem);
        }
        else
        {
            // Validate product exists
            var product = await _productService.GetByIdAsync(productId, merchantId);
            if (product == null)
            {
                throw new InvalidOperationException("Product not found");
            }

            // Create new cart item, priced at the selling price of its variant, else of the product
            var prices = await _priceService.GetPricesAsync(new PriceQuery { ProductId = productId });
            // From the product's selling prices, it keeps those for this variant or for no
            // variant. The descending order on a bool puts a variant-specific price first, so a
            // product price of 10 and a variant price of 12 gives 12. If nothing matches, Price
            // stays null.
            var cartItem = new CartItem
            {
                MerchantId = merchantId,
                UserId = userId,
                ProductId = productId,
                ProductVariantId = variantId,
                Quantity = quantity,
                CartType = CartType.Cart,
                Price = prices.Where(p => p.PricePurpose == PricePurpose.Selling && (p.ProductVariantId == null || p.ProductVariantId == variantId))
                    .OrderByDescending(p => p.ProductVariantId != null).FirstOrDefault()
            };

            await _cartRepository.CreateAsync(cartItem);
        }

        return await GetCartAsync(userId, merchantId);
    }

    public async Task<CartAggregate> UpdateCartItemAsync(DbObjectId userId, DbObjectId merchantId, DbObjectId cartItemId, int quantity)
    {
        var cartItem = await _cartRepository.GetByIdAsync(cartItemId, merchantId);
        
        // A missing item and another user's item raise the same exception, so the caller cannot
        // tell the two cases apart.
        if (cartItem == null || cartItem.UserId != userId)
        {
            throw new UnauthorizedAccessException("Cart item not found or access denied");
        }

        // A quantity of zero or less removes the line instead of storing it.
        if (quantity <= 0)
        {
            await _cartRepository.DeleteAsync(cartItemId, merchantId);
        }
        else
        {
            cartItem.Quantity = quantity;
            await _cartRepository.UpdateAsync(cartItem);
        }

        return await GetCartAsync(userId, merchantId);
    }

    public async Task<CartAggregate> RemoveCartItemAsync(DbObjectId userId, DbObjectId merchantId, DbObjectId cartItemId)
    {
        var cartItem = await _cartRepository.GetByIdAsync(cartItemId, merchantId);
        
        if (cartItem == null || cartItem.UserId != userId)
        {
            throw new UnauthorizedAccessException("Cart item not found or access denied");
        }

        await _cartRepository.DeleteAsync(cartItemId, merchantId);
        return await GetCartAsync(userId, merchantId);
    }

    /// <summary>
    /// Returns the repository's result rather than a rebuilt aggregate.
    /// </summary>
    public async Task<bool> ClearCartAsync(DbObjectId userId, DbObjectId merchantId)
    {
        return await _cartRepository.ClearCartAsync(userId, merchantId, CartType.Cart);
    }

    /// <summary>
    /// The count comes from the repository, not from the aggregate built by GetCartAsync.
    /// </summary>
    public async Task<int> GetCartItemCountAsync(DbObjectId userId, DbObjectId merchantId)
    {
        return await _cartRepository.GetCartItemCountAsync(userId, merchantId, CartType.Cart);
    }
}

/// <summary>
/// TotalPrice equals Subtotal + TaxAmount + ShippingAmount as GetCartAsync fills it.
/// </summary>
public class CartAggregate
{
    public string Currency { get; set; } = "USD";
    
    public List<CartItemDto> Items { get; set; } = new();
    
    public DbObjectId CustomerId { get; set; }
    
    /// <summary>
    /// A sum of quantities, not a count of lines: two lines of 3 and 1 give 4.
    /// </summary>
    public int TotalItems { get; set; }
    
    public decimal Subtotal { get; set; }
    
    public decimal TaxAmount { get; set; }
    
    public decimal ShippingAmount { get; set; }
    
    public decimal TotalPrice { get; set; }
    
    public DateTime LastUpdated { get; set; }
}

public class CartItemDto
{
    public string Id { get; set; } = string.Empty;

    public string ProductId { get; set; } = string.Empty;

    public string ProductName { get; set; } = string.Empty;

    /// <summary>
    /// GetCartAsync sets this to an empty string.
    /// </summary>
    public string ProductImage { get; set; } = string.Empty;

    public string? VariantId { get; set; }

    public string? VariantName { get; set; }

    public int Quantity { get; set; }

    public decimal UnitPrice { get; set; }

    public decimal TotalPrice { get; set; }

    public bool IsInStock { get; set; }

    public int MaxQuantity { get; set; }
}
