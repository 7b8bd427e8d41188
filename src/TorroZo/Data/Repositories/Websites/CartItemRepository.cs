using TorroZo.Common.Websites;

namespace TorroZo.Data.Repositories.Websites;

/// <summary>
/// Lines of users' carts and wishlists (told apart by CartType), per merchant
/// </summary>
public class CartItemRepository
{
    private readonly DbCentre _dbCentre;

    public CartItemRepository(DbCentre dbCentre)
    {
        _dbCentre = dbCentre;
    }

    /// <summary>The user's lines of that cart type with the merchant, oldest first</summary>
    public Task<List<CartItem>> GetByUserIdAsync(DbObjectId userId, DbObjectId merchantId, CartType type) =>
        _dbCentre.GetQuery<CartItem>()
            .Where(c => c.UserId == userId && c.MerchantId == merchantId && c.CartType == type)
            .OrderBy(c => c.AddedOnUtc).OrderBy(c => c.Id)
            .ToListAsync();

    /// <summary>The user's line for the product and variant (null variant: the line without one)</summary>
    public Task<CartItem?> FindExistingItemAsync(DbObjectId userId, DbObjectId merchantId, DbObjectId productId,
        DbObjectId? variantId, CartType type) =>
        _dbCentre.GetQuery<CartItem>()
            .Where(c => c.UserId == userId && c.MerchantId == merchantId && c.CartType == type &&
                        c.ProductId == productId && c.ProductVariantId == variantId)
            .FirstOrDefaultAsync();

    public Task<CartItem?> GetByIdAsync(DbObjectId id, DbObjectId merchantId) =>
        _dbCentre.GetQuery<CartItem>().Where(c => c.Id == id && c.MerchantId == merchantId).FirstOrDefaultAsync();

    /// <summary>Stores a new line, stamped as added now; gives it back with its Id</summary>
    public async Task<CartItem?> CreateAsync(CartItem item)
    {
        if (item.AddedOnUtc == default)
            item.AddedOnUtc = DateTime.UtcNow;
        if (item.CreatedOnUtc == default)
            item.CreatedOnUtc = item.AddedOnUtc;
        return await _dbCentre.GetQuery<CartItem>().InsertOneAsync(item);
    }

    /// <summary>Replaces the stored line of the merchant; null when there is none</summary>
    public async Task<CartItem?> UpdateAsync(CartItem item)
    {
        item.UpdatedOnUtc = DateTime.UtcNow;
        var matched = await _dbCentre.GetQuery<CartItem>().Where(c => c.Id == item.Id && c.MerchantId == item.MerchantId)
            .UpdateOneAsync(item);
        return matched ? item : null;
    }

    public Task<bool> DeleteAsync(DbObjectId id, DbObjectId merchantId) =>
        _dbCentre.GetQuery<CartItem>().Where(c => c.Id == id && c.MerchantId == merchantId).DeleteOneAsync();

    /// <summary>Deletes all the user's lines of that cart type with the merchant; true once none is left</summary>
    public async Task<bool> ClearCartAsync(DbObjectId userId, DbObjectId merchantId, CartType type)
    {
        await _dbCentre.GetQuery<CartItem>()
            .Where(c => c.UserId == userId && c.MerchantId == merchantId && c.CartType == type)
            .DeleteManyAsync();
        return true;
    }

    /// <summary>The number of the user's lines of that cart type with the merchant</summary>
    public async Task<int> GetCartItemCountAsync(DbObjectId userId, DbObjectId merchantId, CartType type) =>
        (int)await _dbCentre.GetQuery<CartItem>()
            .Where(c => c.UserId == userId && c.MerchantId == merchantId && c.CartType == type)
            .CountAsync();
}
