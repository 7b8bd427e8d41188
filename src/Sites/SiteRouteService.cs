/*
 * Resolves either one route or a collection of routes for a site through OeCore.FindmeAsync, with
 * loaders that read from SiteRouteRepository and cache only non-empty results. Before the lookup,
 * UrlExpression is normalized in place so that it starts with a slash, which means "shoes" and
 * "/shoes" become the same query.
 */
using System;
using TorroZo.Common.Products;
using TorroZo.Common.Sites;
using TorroZo.Restme;
using TorroZo.Data.Repositories.Products;
using TorroZo.Data.Repositories.Sites;

namespace TorroZo.Services.Sites;

public class SiteRouteService : IOEliteService
{
    private OeCore _oeCore;
    private SiteRouteRepository _siteRouteRepository;

    public SiteRouteService(OeCore oeCore, SiteRouteRepository siteRouteRepository)
    {
        _oeCore = oeCore;
        _siteRouteRepository = siteRouteRepository;
    }

    public Task<SiteRoute> GetSiteRouteAsync(SiteRouteQuery query)
    {
        // Normalization examples: null or "" becomes "/", "shoes/red" becomes "/shoes/red", and a
        // value that already starts with '/' is left as it is.
        if (query.UrlExpression.IsNullOrEmpty())
            query.UrlExpression = "/";
        
        if (query.UrlExpression != null && !query.UrlExpression.StartsWith('/'))
            query.UrlExpression = "/" + query.UrlExpression;
        
        // Normalization runs before this check, so the query has already been modified when a
        // SiteId of zero or less throws ArgumentException.
        if(query.SiteId > 0)
            return _oeCore.FindmeAsync<SiteRoute>(query, jitSchedule: false, true, default, async () =>
            {
                var data = await _siteRouteRepository.GetSiteRouteAsync(query);
                // A null route, or one whose LegacyId is zero or less, is returned without being
                // cached.
                if (data?.LegacyId > 0)
                {
                    await _oeCore.CachemeAsync(query, data);
                }
                return data;
            });
        throw new ArgumentException("invalid site id", nameof(query.SiteId));
    }


    public Task<SiteRouteCollection> GetSiteRoutesAsync(SiteRouteQuery query)
    {
        // When ProductId is greater than zero, UrlExpression is left untouched and may still be
        // null.
        if(!(query.ProductId > 0))
        {
            // if it is for a specific product set, we want to fetch all the route related to it
            // otherwise we fetch the route for a given path. If path is null, we assume / everything
            
            if (query.UrlExpression.IsNullOrEmpty())
                query.UrlExpression = "/";
        
            if (query.UrlExpression != null && !query.UrlExpression.StartsWith('/'))
                query.UrlExpression = "/" + query.UrlExpression;
        }
        
        // Unlike GetSiteRouteAsync, a SiteId of zero or less does not throw here; the caller gets
        // an empty SiteRouteCollection and the repository is never called.
        if(query.SiteId > 0)
            return _oeCore.FindmeAsync(query, jitSchedule: false, true, default, async () =>
            {
                var data = await _siteRouteRepository.GetSiteRoutesAsync(query);
                if (data.Count > 0)
                {
                    await _oeCore.CachemeAsync(query, data);
                }
                return data;
            });
        return Task.FromResult(new SiteRouteCollection());
    }
}
