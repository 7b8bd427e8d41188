using TorroZo.Common.Biz.Sales;

namespace TorroZo.Data.Repositories.Biz.Sales;

/// <summary>
/// A merchant's sales orders, their items held inside each order
/// </summary>
public class SalesOrderRepository
{
    private readonly DbCentre _dbCentre;

    public SalesOrderRepository(DbCentre dbCentre)
    {
        _dbCentre = dbCentre;
    }

    public Task<SalesOrder?> GetByIdAsync(DbObjectId id, DbObjectId merchantId) =>
        _dbCentre.GetQuery<SalesOrder>().Where(o => o.Id == id && o.OwnerMerchantId == merchantId).FirstOrDefaultAsync();

    public Task<SalesOrder?> GetByOrderNumberAsync(string orderNumber, DbObjectId merchantId) =>
        _dbCentre.GetQuery<SalesOrder>().Where(o => o.OrderNumber == orderNumber && o.OwnerMerchantId == merchantId)
            .FirstOrDefaultAsync();

    /// <summary>
    /// The merchant's orders filtered by customer, customer name (contained, any case), contact e-mail (any case) or
    /// phone on the billing or shipping address, sales channel, statuses and creation dates (both inclusive); sorted by
    /// Sort; PageIndex counts from 0 and PageSize &lt;= 0 means no paging
    /// </summary>
    public async Task<SalesOrderCollection> SearchAsync(SalesOrderQuery query)
    {
        var dbQuery = _dbCentre.GetQuery<SalesOrder>().Where(o => o.OwnerMerchantId == query.MerchantId);
        if (query.CustomerId is { IsEmpty: false } customerId)
            dbQuery.Where(o => o.CustomerId == customerId);
        if (!string.IsNullOrWhiteSpace(query.CustomerName))
        {
            var name = query.CustomerName.Trim().ToLower();
            dbQuery.Where(o => o.CustomerName!.ToLower().Contains(name));
        }
        if (!string.IsNullOrWhiteSpace(query.CustomerContactEmail))
        {
            var email = query.CustomerContactEmail.Trim().ToLower();
            dbQuery.Where(o => o.BillingAddress.ContactEmail!.ToLower() == email || o.ShippingAddress.ContactEmail!.ToLower() == email);
        }
        if (!string.IsNullOrWhiteSpace(query.CustomerContactPhoneNumber))
        {
            var phone = query.CustomerContactPhoneNumber.Trim();
            dbQuery.Where(o => o.BillingAddress.ContactPhoneNumber == phone || o.ShippingAddress.ContactPhoneNumber == phone);
        }
        if (query.SalesChannelId is { IsEmpty: false } channelId)
            dbQuery.Where(o => o.SalesChannelId == channelId);
        if (query.OrderStatuses is { Count: > 0 } statuses)
            dbQuery.Where(o => statuses.Contains(o.OrderStatus));
        if (query.CreatedOnUtcFrom is { } from)
            dbQuery.Where(o => o.CreatedOnUtc >= from);
        if (query.CreatedOnUtcTo is { } to)
            dbQuery.Where(o => o.CreatedOnUtc <= to);
        dbQuery.OrderBy(query.Sort);
        if (query.PageSize > 0)
            dbQuery.Skip(Math.Max(0, query.PageIndex) * query.PageSize).Take(query.PageSize);
        var orders = new SalesOrderCollection();
        orders.AddRange(await dbQuery.ToListAsync());
        return orders;
    }

    /// <summary>Stores a new order and returns it with its Id; every item without an Id gets one</summary>
    public async Task<SalesOrder?> CreateAsync(SalesOrder order)
    {
        if (order.CreatedOnUtc == default)
            order.CreatedOnUtc = DateTime.UtcNow;
        foreach (var item in order.Items ?? [])
            if (item.Id.IsEmpty)
                item.Id = DbObjectId.NewId();
        return await _dbCentre.GetQuery<SalesOrder>().InsertOneAsync(order);
    }

    /// <summary>Writes the whole order over the stored one of its merchant; null when there is none</summary>
    public async Task<SalesOrder?> UpdateAsync(SalesOrder order)
    {
        order.UpdatedOnUtc = DateTime.UtcNow;
        return await _dbCentre.GetQuery<SalesOrder>().Where(o => o.Id == order.Id && o.OwnerMerchantId == order.OwnerMerchantId)
            .UpdateOneAsync(order) ? order : null;
    }

    /// <summary>Sets the order's status and returns the updated order with its items; null when there is none</summary>
    public async Task<SalesOrder?> UpdateStatusAsync(DbObjectId id, DbObjectId merchantId, OrderStatus status)
    {
        await _dbCentre.GetQuery<SalesOrder>().Where(o => o.Id == id && o.OwnerMerchantId == merchantId)
            .Set(o => o.OrderStatus, status).Set(o => o.UpdatedOnUtc, DateTime.UtcNow).UpdateAsync();
        return await GetByIdAsync(id, merchantId);
    }

    public Task<bool> DeleteAsync(DbObjectId id, DbObjectId merchantId) =>
        _dbCentre.GetQuery<SalesOrder>().Where(o => o.Id == id && o.OwnerMerchantId == merchantId).DeleteOneAsync();
}
