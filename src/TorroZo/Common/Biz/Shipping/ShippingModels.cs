/*
 * Declares an order's fulfilment states: not fulfilled, partly fulfilled or fully fulfilled.
 */
namespace TorroZo.Common.Biz.Shipping;

public enum ShippingFulfillmentStatus
{
    NotFulfilled,
    PartiallyFulfilled,
    Fulfilled
}
