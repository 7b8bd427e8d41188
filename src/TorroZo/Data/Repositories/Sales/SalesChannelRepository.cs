/*
 * Looks up sales channels by legacy id or lists them per account.
 */
using TorroZo.Common.Sales;

namespace TorroZo.Data.Repositories.Sales;

/// <summary>
/// Legacy sales channels
/// </summary>
public class SalesChannelRepository
{
    private readonly DbCentre _dbCentre;

    public SalesChannelRepository(DbCentre dbCentre)
    {
        _dbCentre = dbCentre;
    }

    /// <summary>
    /// FirstOrDefaultAsync yields null when no channel has the legacy id.
    /// </summary>
    public async Task<SalesChannel> GetSalesChannelAsync(long id) =>
        await _dbCentre.GetQuery<SalesChannel>().Where(c => c.LegacyId == id).FirstOrDefaultAsync();

    /// <summary>The channels of an account (0 means every account)</summary>
    public async Task<SalesChannelCollection> GetSalesChannelsAsync(SalesChannelQuery query)
    {
        var dbQuery = _dbCentre.GetQuery<SalesChannel>();
        // An AccountId of 0 or less returns every channel.
        if (query.AccountId > 0)
            dbQuery.Where(c => c.AccountId == query.AccountId);
        var channels = new SalesChannelCollection();
        channels.AddRange(await dbQuery.ToListAsync());
        return channels;
    }
}
