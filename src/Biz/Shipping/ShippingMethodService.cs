/*
 * Passes a shipping-method query straight to the repository and returns the resulting collection,
 * adding no filtering, caching or checks of its own.
 */
using System.Threading.Tasks;
using TorroZo.Common.Biz.Shipping;
using TorroZo.Data.Repositories.Biz.Shipping;


namespace TorroZo.Services.Biz.Shipping;

public class ShippingMethodService : IOEliteService
{
    private readonly ShippingMethodRepository _shippingMethodRepository;

    public ShippingMethodService(ShippingMethodRepository shippingMethodRepository)
    {
        _shippingMethodRepository = shippingMethodRepository;
    }

    public Task<ShippingMethodCollection> GetShippingMethodsAsync(ShippingMethodQuery shippingMethodQuery)
    {
        // The task is returned without awaiting, so repository exceptions reach the caller through
        // that task.
        return _shippingMethodRepository.GetShippingMethodsAsync(shippingMethodQuery);
    }
}
