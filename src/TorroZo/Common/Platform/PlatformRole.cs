namespace TorroZo.Common.Platform;

/// <summary>
/// A role on the platform; a higher value carries more privilege. Customer/CustomerContact, Owner/MerchantOwner,
/// Administrator/Admin and GlobalAdmin/SuperAdmin are the same roles under two names.
/// </summary>
public enum PlatformRole
{
    CustomerContact = 0,
    Customer = CustomerContact,
    SalesOperator = 10,
    CustomerOperator = 11,
    MarketingOperator = 12,
    InventoryOperator = 13,
    WebsiteOperator = 14,
    FinanceOperator = 15,
    SalesAdmin = 50,
    CustomerAdmin = 51,
    MarketingAdmin = 52,
    InventoryAdmin = 53,
    WebsiteAdmin = 54,
    FinanceAdmin = 55,
    MerchantAdmin = 90,
    MerchantOwner = 99,
    Owner = MerchantOwner,
    Support = 500,
    Admin = 999,
    Administrator = Admin,
    SuperAdmin = 9999,
    GlobalAdmin = SuperAdmin
}

public static class PlatformRoleExtensions
{
    /// <summary>The realm role (and group suffix) of the sign-in server; named by value, so both names of a role agree</summary>
    public static string ToRealmRoleName(this PlatformRole role) => role switch
    {
        PlatformRole.CustomerContact => "customer",
        PlatformRole.MerchantOwner => "owner",
        PlatformRole.Admin => "administrator",
        PlatformRole.SuperAdmin => "super_admin",
        _ => string.Concat(role.ToString().Select((c, i) => i > 0 && char.IsUpper(c) ? "_" + char.ToLowerInvariant(c) : char.ToLowerInvariant(c).ToString()))
    };
}
