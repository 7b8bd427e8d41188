/*
 * Looks up a single site content item by forwarding the id unchanged to SiteContentRepository,
 * with no range check on the id and no caching step in between.
 */
using TorroZo.Common.Sites;
using TorroZo.Data.Repositories.Sites;
using TorroZo.Restme;
using TorroZo.Restme.Utils;

namespace TorroZo.Services.Sites;

public class SiteContentService : IOEliteService
{
    private readonly SiteContentRepository _siteContentRepository;

    public SiteContentService(SiteContentRepository siteContentRepository)
    {
        _siteContentRepository = siteContentRepository;
    }
    public Task<SiteContent> GetSiteContentByIdAsync(long contentId)
    {
        return _siteContentRepository.GetSiteContentByIdAsync(contentId);
    }
}
