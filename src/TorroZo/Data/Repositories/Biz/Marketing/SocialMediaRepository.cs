using TorroZo.Common.Biz.Marketing;

namespace TorroZo.Data.Repositories.Biz.Marketing;

/// <summary>
/// A merchant's social-media posts and connected social accounts
/// </summary>
public class SocialMediaRepository
{
    private readonly DbCentre _dbCentre;

    public SocialMediaRepository(DbCentre dbCentre)
    {
        _dbCentre = dbCentre;
    }

    /// <summary>Stores a new post and returns it with its Id</summary>
    public Task<SocialMediaPost> CreatePostAsync(SocialMediaPost post)
    {
        if (post.CreatedOnUtc == default)
            post.CreatedOnUtc = DateTime.UtcNow;
        return _dbCentre.GetQuery<SocialMediaPost>().InsertOneAsync(post);
    }

    /// <summary>Writes the whole post over the stored one of its merchant</summary>
    public async Task<SocialMediaPost> UpdatePostAsync(SocialMediaPost post)
    {
        post.UpdatedOnUtc = DateTime.UtcNow;
        await _dbCentre.GetQuery<SocialMediaPost>().Where(p => p.Id == post.Id && p.OwnerMerchantId == post.OwnerMerchantId)
            .UpdateOneAsync(post);
        return post;
    }

    /// <summary>
    /// The merchant's posts of a status, for a platform, of a campaign; newest first, pages counted from 1 (pageSize
    /// &lt;= 0: all); the count is of every match
    /// </summary>
    public async Task<(List<SocialMediaPost> Posts, int TotalCount)> ListPostsAsync(DbObjectId merchantId, PostStatus? status,
        SocialMediaPlatform? platform, DbObjectId? campaignId, int page, int pageSize)
    {
        TorroZo.Restme.MongoDb.MongoQuery<SocialMediaPost> Filtered()
        {
            var q = _dbCentre.GetQuery<SocialMediaPost>().Where(p => p.OwnerMerchantId == merchantId);
            if (status is { } s)
                q.Where(p => p.Status == s);
            if (platform is { } onPlatform)
                q.Where(p => p.Platforms.Contains(onPlatform));
            if (campaignId is { IsEmpty: false } campaign)
                q.Where(p => p.CampaignId == campaign);
            return q;
        }

        var total = (int)await Filtered().CountAsync();
        var query = Filtered().OrderByDescending(p => p.CreatedOnUtc).OrderByDescending(p => p.Id);
        if (pageSize > 0)
            query.Skip((Math.Max(1, page) - 1) * pageSize).Take(pageSize);
        return (await query.ToListAsync(), total);
    }

    public Task<SocialMediaPost?> GetPostByIdAsync(DbObjectId id, DbObjectId merchantId) =>
        _dbCentre.GetQuery<SocialMediaPost>().Where(p => p.Id == id && p.OwnerMerchantId == merchantId).FirstOrDefaultAsync();

    public Task<bool> DeletePostAsync(DbObjectId id, DbObjectId merchantId) =>
        _dbCentre.GetQuery<SocialMediaPost>().Where(p => p.Id == id && p.OwnerMerchantId == merchantId).DeleteOneAsync();

    /// <summary>Stores a newly connected account and returns it with its Id</summary>
    public Task<SocialMediaAccount> CreateAccountAsync(SocialMediaAccount account)
    {
        if (account.CreatedOnUtc == default)
            account.CreatedOnUtc = DateTime.UtcNow;
        return _dbCentre.GetQuery<SocialMediaAccount>().InsertOneAsync(account);
    }

    /// <summary>The merchant's accounts, connected or not, oldest first</summary>
    public Task<List<SocialMediaAccount>> GetAccountsAsync(DbObjectId merchantId) =>
        _dbCentre.GetQuery<SocialMediaAccount>().Where(a => a.OwnerMerchantId == merchantId).OrderBy(a => a.CreatedOnUtc).ToListAsync();

    /// <summary>Marks the merchant's account disconnected and drops its access token; false when there is none</summary>
    public async Task<bool> DisconnectAccountAsync(DbObjectId id, DbObjectId merchantId) =>
        await _dbCentre.GetQuery<SocialMediaAccount>().Where(a => a.Id == id && a.OwnerMerchantId == merchantId)
            .Set(a => a.IsConnected, false).Set(a => a.AccessToken, string.Empty).Set(a => a.TokenExpiresUtc, null)
            .Set(a => a.UpdatedOnUtc, DateTime.UtcNow).UpdateAsync() > 0;
}
