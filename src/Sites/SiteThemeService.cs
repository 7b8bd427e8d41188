/*
 * Fetches a single site theme by id from SiteThemeRepository after rejecting ids of zero or less
 * with ArgumentException, which is thrown directly rather than as a faulted task; SiteService
 * calls it only when the site's ActiveThemeId is greater than zero.
 */
using System;
using TorroZo.Common.Sites;
using TorroZo.Data.Repositories.Sites;
using TorroZo.Restme;
using TorroZo.Restme.Utils;

namespace TorroZo.Services.Sites;

public class SiteThemeService : IOEliteService
{
    private SiteThemeRepository _siteThemeRepository;

    public SiteThemeService(SiteThemeRepository siteThemeRepository)
    {
        _siteThemeRepository = siteThemeRepository;
    }

    public Task<SiteTheme> GetSiteThemeAsync(long themeId)
    {
        if (themeId > 0)
        {
            return _siteThemeRepository.GetSiteThemeAsync(themeId);
        }
        else
            throw new ArgumentException("invalid theme id", nameof(themeId));
    }
}
