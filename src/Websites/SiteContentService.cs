/*
 * Passes a site content lookup by id straight to the repository with no checks. The repository's
 * task is returned unawaited, so its result and exceptions reach the caller directly.
 */
using TorroZo.Common.Websites;
using TorroZo.Data.Repositories.Websites;

namespace TorroZo.Services.Websites;

public class SiteContentService : IOEliteService
{
    private readonly SiteContentRepository _siteContentRepository;

    public SiteContentService(SiteContentRepository siteContentRepository) => 
        _siteContentRepository = siteContentRepository;

    public Task<SiteContent> GetSiteContentByIdAsync(DbObjectId contentId) => 
        _siteContentRepository.GetSiteContentByIdAsync(contentId);
}
