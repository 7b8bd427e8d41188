/*
 * Declares the kinds a search suggestion can be: a query, a product or a category.
 */
namespace TorroZo.Common.Biz.Search;

public enum SearchSuggestionType
{
    Query,
    Product,
    Category
}
