/*
 * Directory types: list collections of countries, currencies and languages, and the paged, sorted
 * queries that pick an account's or a site's enabled set.
 */
namespace TorroZo.Common.Directory;

public enum AddressPurpose
{
    Billing,
    Shipping
}

/// <summary>The data a kind of category carries</summary>
public abstract class CategoryData
{
}

/// <summary>
/// These collections are plain List subclasses with no members of their own; each only gives the
/// list a named type.
/// </summary>
public class CountryCollection : List<Country>
{
}

public class CurrencyCollection : List<Currency>
{
}

public class LanguageCollection : List<Language>
{
}

/// <summary>A site's enabled set (SiteId, AccountId; 0 means no filter), paged and sorted</summary>
public class CountryQuery
{
    public long AccountId { get; set; }
    public long SiteId { get; set; }
    public int PageIndex { get; set; }
    public int PageSize { get; set; }
    public string? Sort { get; set; }
}

public class CurrencyQuery
{
    public long AccountId { get; set; }
    public long SiteId { get; set; }
    public int PageIndex { get; set; }
    public int PageSize { get; set; }
    public string? Sort { get; set; }
}

public class LanguageQuery
{
    /// <summary>
    /// Unlike the country and currency queries, these ids are nullable, so an unset filter here
    /// reads as null rather than 0.
    /// </summary>
    public long? AccountId { get; set; }
    public long? SiteId { get; set; }
    public int PageIndex { get; set; }
    public int PageSize { get; set; }
    public string? Sort { get; set; }
}
