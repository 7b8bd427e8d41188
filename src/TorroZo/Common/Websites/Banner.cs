using TorroZo.Data;

namespace TorroZo.Common.Websites;

/// <summary>
/// A picture shown at a placement of a merchant's storefront between its dates, linking somewhere
/// </summary>
[DbCollection("banners")]
public class Banner : BaseEntity
{
    public DbObjectId OwnerMerchantId { get; set; }
    public string? Title { get; set; }
    public string ImageUrl { get; set; } = string.Empty;
    public BannerLinkType LinkType { get; set; }
    public string? LinkValue { get; set; }
    public string Placement { get; set; } = "home";
    public bool IsActive { get; set; }
    public int SortOrder { get; set; }
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    public long Impressions { get; set; }
    public long Clicks { get; set; }
    public DbObjectId CreatedBy { get; set; }
    public DbObjectId UpdatedBy { get; set; }
}
