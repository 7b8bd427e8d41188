/*
 * Lists the tags on one legacy product, copying the DbCentre query results into a
 * ProductTagCollection.
 */
using TorroZo.Common.Tags;

namespace TorroZo.Data.Repositories.Tags;

/// <summary>
/// Tags put on legacy products
/// </summary>
public class TagRepository
{
    private readonly DbCentre _dbCentre;

    public TagRepository(DbCentre dbCentre)
    {
        _dbCentre = dbCentre;
    }

    public async Task<ProductTagCollection> GetProductTagsAsync(ProductTagQuery query)
    {
        var tags = new ProductTagCollection();
        // Only ProductId is read from the query, and no ordering is requested.
        tags.AddRange(await _dbCentre.GetQuery<ProductTag>().Where(t => t.ProductId == query.ProductId).ToListAsync());
        return tags;
    }
}
