/*
 * Exposes sales channel lookups, one by id and one by SalesChannelQuery, by forwarding each call
 * straight to SalesChannelRepository with no validation or caching. Any id, including zero or a
 * negative value, reaches the repository as given.
 */
using TorroZo.Common.Sales;
using TorroZo.Data.Repositories.Sales;
using TorroZo.Restme;
using TorroZo.Restme.Utils;

namespace TorroZo.Services.Sales;

public class SalesChannelService : IOEliteService
{
    private SalesChannelRepository _salesChannelRepository;

    public SalesChannelService(SalesChannelRepository salesChannelRepository)
    {
        _salesChannelRepository = salesChannelRepository;
    }
    public Task<SalesChannel> GetSalesChannelAsync(long salesChannelId)
    {
        return _salesChannelRepository.GetSalesChannelAsync(salesChannelId);
    }

    public Task<SalesChannelCollection> GetSalesChannelsAsync(SalesChannelQuery salesChannelQuery)
    {
        return _salesChannelRepository.GetSalesChannelsAsync(salesChannelQuery);
    }
}
