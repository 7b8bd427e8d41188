/*
 * Carries a customer's merchant id, email and username, with no behaviour.
 */
using TorroZo.Common.Customers;

namespace TorroZo.Services.Platform;

public class KeycloakTorroZoCustomer
{ 
    public long MerchantId { get; set; }
    public string Email { get; set; }
    public string CustomerUsername { get; set; }
}
