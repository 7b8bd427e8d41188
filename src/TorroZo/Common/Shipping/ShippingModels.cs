namespace TorroZo.Common.Shipping;

public class ShippingMethodCollection : List<ShippingMethod>
{
}

/// <summary>A site's enabled shipping methods (0 means no filter)</summary>
public class ShippingMethodQuery
{
    public long AccountId { get; set; }
    public long SiteId { get; set; }
}
