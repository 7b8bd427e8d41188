/*
 * Stores one catalogue product of a merchant as a database document. It holds descriptive text,
 * ids for its category, tax category, shipping rate group and manufacturer, identifiers, the
 * pricing type, stock flags and physical measurements. Related records are referenced by
 * DbObjectId, except Brand, which embeds a whole Tag<BrandData> with its name, status and brand
 * data.
 */
using TorroZo.Data;

namespace TorroZo.Common.Biz.Products;

/// <summary>
/// A merchant's product of the catalogue
/// </summary>
[DbCollection("biz_products")]
public class Product : BaseEntity
{
    public DbObjectId OwnerMerchantId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? ShortDescription { get; set; }
    public string? FullDescription { get; set; }
    public ProductType ProductType { get; set; }
    public DbObjectId? ProductCategoryId { get; set; }
    public DbObjectId? TaxCategoryId { get; set; }
    public DbObjectId? ShippingRateGroupId { get; set; }
    public DbObjectId? ManufacturerId { get; set; }
    public Tag<BrandData>? Brand { get; set; }
    public string? Sku { get; set; }
    public string? Barcode { get; set; }
    public BarcodeFormat? BarcodeFormat { get; set; }
    public PriceType PriceType { get; set; }
    public bool StockControlEnabled { get; set; }
    public bool ForceOutOfStock { get; set; }
    public bool HasBom { get; set; }
    public bool IsEndProduct { get; set; }
    public bool IsFeatured { get; set; }
    /// <summary>
    /// The measurements are nullable, so an unknown value can be told apart from a real zero.
    /// </summary>
    public decimal? WeightInGram { get; set; }
    public decimal? WidthInMm { get; set; }
    public decimal? HeightInMm { get; set; }
    public decimal? LengthInMm { get; set; }
    public EntityStatus Status { get; set; }
}
