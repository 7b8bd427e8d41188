/*
 * List type and filter for the tags of one legacy product.
 */
namespace TorroZo.Common.Tags;

public class ProductTagCollection : List<ProductTag>
{
}

public class ProductTagQuery
{
    public long ProductId { get; set; }
}
