/*
 * Stores one named attribute value of a product, keyed by ProductId.
 */
using TorroZo.Data;

namespace TorroZo.Common.Products;

[DbCollection("product_attribute_values")]
public class ProductAttributeValue : BaseEntity
{
    public long ProductId { get; set; }
    public string? AttributeName { get; set; }
    public string? Value { get; set; }
}
