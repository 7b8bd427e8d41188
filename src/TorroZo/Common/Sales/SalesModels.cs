namespace TorroZo.Common.Sales;

public class SalesChannelCollection : List<SalesChannel>
{
}

/// <summary>The sales channels of an account (0 means every account)</summary>
public class SalesChannelQuery
{
    public long AccountId { get; set; }
}
