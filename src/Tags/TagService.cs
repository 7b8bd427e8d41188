/*
 * Returns the tags of one product through OeCore.FindmeAsync, using a loader that reads from
 * TagRepository and passes non-empty results to CachemeAsync under the same ProductTagQuery.
 */
using TorroZo.Common;
using TorroZo.Common.Tags;
using TorroZo.Data.Repositories.Tags;
using TorroZo.Restme;
using TorroZo.Restme.Utils;

namespace TorroZo.Services.Tags;

public class TagService : IOEliteService
{
    private OeCore _oeCore;
    private TagRepository _tagRepository;

    public TagService(OeCore oeCore, TagRepository tagRepository)
    {
        _oeCore = oeCore;
        _tagRepository = tagRepository;
    }

    public Task<ProductTagCollection> GetProductTagsAsync(ProductTagQuery productTagQuery)
    {
        // A ProductId of zero or less throws ArgumentException before FindmeAsync is ever called.
        if (productTagQuery.ProductId <= 0)
            throw new ArgumentException("Invalid product id", nameof(productTagQuery.ProductId));

        return _oeCore.FindmeAsync(productTagQuery, jitSchedule: false, true, default, async () =>
        {
            var data = await _tagRepository.GetProductTagsAsync(productTagQuery);
            if (data.Count > 0)
            {
                await _oeCore.CachemeAsync(productTagQuery, data);
            }
            return data;
        });

    }
}
