/*
 * Rejects a null or empty product id with ArgumentException; for any other id it completes
 * synchronously with an empty ProductTagCollection.
 */
using TorroZo.Common.Biz.Products;
using TorroZo.Common.Global;
using TorroZo.Data.Repositories.Biz.Products;

namespace TorroZo.Services.Biz.Products;

public class TagService(OeCore oeCore, TagRepository tagRepository) : IOEliteService
{
    /// <summary>
    /// Get product tags
    /// </summary>
    public Task<ProductTagCollection> GetProductTagsAsync(ProductTagQuery productTagQuery)
    {
        if (productTagQuery.ProductId.IsNullOrEmpty())
        {
            throw new ArgumentException("Invalid product id", nameof(productTagQuery.ProductId));
        }
        return Task.FromResult(new ProductTagCollection());
    }
}
