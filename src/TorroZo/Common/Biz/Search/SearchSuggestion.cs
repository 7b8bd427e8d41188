/*
 * Stores a merchant's search suggestion as a database document, with its kind, the id of a related
 * record if there is one, a priority and an active flag.
 */
using TorroZo.Data;

namespace TorroZo.Common.Biz.Search;

[DbCollection("biz_search_suggestions")]
public class SearchSuggestion : BaseEntity
{
    public DbObjectId OwnerMerchantId { get; set; }
    public string Suggestion { get; set; } = string.Empty;
    public SearchSuggestionType Type { get; set; }
    public DbObjectId? RelatedEntityId { get; set; }
    public int Priority { get; set; }
    public bool IsActive { get; set; }
}
