/*
 * Returns the shipping methods that match a ShippingMethodQuery by passing the query unchanged to
 * ShippingMethodRepository, with no validation or caching here; SiteService calls it with a site's
 * AccountId and LegacyId.
 */
using TorroZo.Common.Shipping;
using TorroZo.Data.Repositories.Shipping;
using TorroZo.Restme;
using TorroZo.Restme.Utils;

namespace TorroZo.Services.Shipping;

public class ShippingMethodService : IOEliteService
{
    private readonly ShippingMethodRepository _shippingMethodRepository;

    public ShippingMethodService(ShippingMethodRepository shippingMethodRepository)
    {
        _shippingMethodRepository = shippingMethodRepository;
    }

    public Task<ShippingMethodCollection> GetShippingMethodsAsync(ShippingMethodQuery shippingMethodQuery)
    {
        return _shippingMethodRepository.GetShippingMethodsAsync(shippingMethodQuery);
    }
}
