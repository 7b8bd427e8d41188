/*
 * Loads a website theme by id from the repository. The method is not async, so a null or empty id
 * throws ArgumentException at the call itself, before any task is returned.
 */
using TorroZo.Common.Websites;
using TorroZo.Data.Repositories.Websites;


namespace TorroZo.Services.Websites;

public class WebsiteThemeService : IOEliteService
{
    readonly WebsiteThemeRepository _repository;

    public WebsiteThemeService(WebsiteThemeRepository websiteThemeRepository) =>
        _repository = websiteThemeRepository;

    public Task<WebsiteTheme> GetSiteThemeAsync(DbObjectId themeId)
    {
        if (DbObjectIdExtensions.IsNotNullOrEmpty(themeId))
            return _repository.GetThemeAsync(themeId);
        else
            throw new ArgumentException("invalid theme id", nameof(themeId));
    }
}
