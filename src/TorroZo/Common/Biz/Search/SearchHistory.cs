/*
 * Records one search made on a merchant's shop as a database document. It holds the query text,
 * its type, the number of results, any filters, session and client details, and whether a product
 * was clicked and which one.
 */
using TorroZo.Data;

namespace TorroZo.Common.Biz.Search;

/// <summary>
/// One search made on a merchant's shop, and whether a result was clicked
/// </summary>
[DbCollection("biz_search_history")]
public class SearchHistory : BaseEntity
{
    public DbObjectId OwnerMerchantId { get; set; }
    public DbObjectId? CustomerId { get; set; }
    public string Query { get; set; } = string.Empty;
    public string SearchType { get; set; } = string.Empty;
    public int ResultCount { get; set; }
    public Dictionary<string, string>? Filters { get; set; }
    public string? SessionId { get; set; }
    public string? IpAddressHash { get; set; }
    public string? UserAgent { get; set; }
    public DateTime SearchedOnUtc { get; set; }
    public bool ResultClicked { get; set; }
    public DbObjectId? ClickedProductId { get; set; }
}
