/*
 * Loads languages through a cache-first lookup on the core object, falling back to the repository
 * and caching what it finds.
 */
using TorroZo.Common.Directory;
using TorroZo.Common.Global;
using TorroZo.Data.Repositories.Directory;

namespace TorroZo.Services.Directory;

public class LanguageService : IOEliteService
{
    private readonly OeCore _oeCore;
    private readonly LanguageRepository _languageRepository;
    
    public LanguageService(OeCore oeCore, LanguageRepository languageRepository)
    {
        _oeCore = oeCore;
        _languageRepository = languageRepository;
    }
    
    public Task<LanguageCollection> GetLanguagesAsync(LanguageQuery languageQuery)
    {
        // The query must name a site or an account; with both empty it is rejected before any
        // cache or repository access.
        if (!languageQuery.SiteId.IsNotNullOrEmpty() && !languageQuery.AccountId.IsNotNullOrEmpty())
            throw new ArgumentException("Invalid language query", nameof(languageQuery));
        
        return _oeCore.FindmeAsync<LanguageCollection>(languageQuery, false, true, null, async () =>
        {
            var data = await _languageRepository.GetLanguagesAsync(languageQuery);

            // Only a non-empty result is written to the cache, so an empty answer is never stored
            // there.
            if (data.Count > 0)
            {
                await _oeCore.CachemeAsync(languageQuery, data, 3, 86400);
            }
            
            return data;
        });
    }
}
