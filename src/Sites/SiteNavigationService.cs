/*
 * Loads a site's navigation items through OeCore.FindmeAsync, using a loader that reads from
 * SiteNavigationItemRepository and passes non-empty results to CachemeAsync under the query
 * object.
 */
using System;
using TorroZo.Common.Sites;
using TorroZo.Restme;
using TorroZo.Data.Repositories.Sites;

namespace TorroZo.Services.Sites;

public class SiteNavigationService : IOEliteService
{
    private OeCore _oeCore;
    private SiteNavigationItemRepository _siteNavigationItemRepository;

    public SiteNavigationService(OeCore oeCore, SiteNavigationItemRepository ositeNavigationItemRepository)
    {
        _oeCore = oeCore;
        _siteNavigationItemRepository = ositeNavigationItemRepository;
    }

    public Task<OSiteNavigationItemCollection> GetSiteNavigationItemsAsync(OSiteNavigationItemQuery query)
    {
        // A SiteId of zero or less throws ArgumentException directly to the caller, because the
        // method is not async, instead of producing a faulted task.
        if (query.SiteId <= 0)
            throw new ArgumentException("Invalid site id", nameof(query.SiteId));

        return _oeCore.FindmeAsync(query, jitSchedule: false, true, default, async () =>
        {
            var data = await _siteNavigationItemRepository.GetSiteNavigationItemsAsync(query);
            if (data.Count > 0)
            {
                await _oeCore.CachemeAsync(query, data);
            }
            return data;
        });
    }
}
