using MongoDB.Driver;
using TorroZo.Common.Communications;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Repositories.Communications;

/// <summary>Counts of a campaign's notifications: sent, read and clicked</summary>
public class CampaignNotificationAnalytics
{
    public DbObjectId CampaignId { get; set; }
    public long TotalSent { get; set; }
    public long TotalRead { get; set; }
    public long TotalClicked { get; set; }
}

/// <summary>
/// Users' notifications. Reads, counts and marks cover the user's notifications that have not expired, of one merchant
/// when one is given
/// </summary>
public class NotificationRepository
{
    private readonly DbCentre _dbCentre;

    public NotificationRepository(DbCentre dbCentre)
    {
        _dbCentre = dbCentre;
    }

    public async Task<Notification> CreateAsync(Notification notification)
    {
        Stamp(notification);
        return await _dbCentre.GetQuery<Notification>().InsertOneAsync(notification);
    }

    public async Task<List<Notification>> CreateManyAsync(List<Notification> notifications)
    {
        notifications.ForEach(Stamp);
        if (notifications.Count > 0)
            await _dbCentre.GetCollection<Notification>().InsertManyAsync(notifications);
        return notifications;
    }

    /// <summary>
    /// The user's notifications, newest first, filtered by merchant, channel, read state and priority when given, from
    /// offset on (limit &lt;= 0: all); with the number of unread ones under the same filters but the read state
    /// </summary>
    public async Task<(NotificationCollection Notifications, int UnreadCount)> GetByUserIdAsync(DbObjectId userId,
        DbObjectId? merchantId, NotificationChannel? channel, bool? read, NotificationPriority? priority, int limit, int offset)
    {
        MongoQuery<Notification> Filtered()
        {
            var query = Visible(userId, merchantId);
            if (channel is { } c)
                query.Where(n => n.Channel == c);
            if (priority is { } p)
                query.Where(n => n.Priority == p);
            return query;
        }

        var listQuery = Filtered().OrderByDescending(n => n.CreatedAt).Skip(Math.Max(0, offset));
        if (read is { } r)
            listQuery.Where(n => n.Read == r);
        if (limit > 0)
            listQuery.Take(limit);
        var notifications = new NotificationCollection();
        notifications.AddRange(await listQuery.ToListAsync());
        return (notifications, (int)await Filtered().Where(n => !n.Read).CountAsync());
    }

    public Task<Notification?> GetByIdAsync(DbObjectId id, DbObjectId userId) =>
        _dbCentre.GetQuery<Notification>().Where(n => n.Id == id && n.UserId == userId).FirstOrDefaultAsync();

    public async Task<int> GetUnreadCountAsync(DbObjectId userId, DbObjectId? merchantId) =>
        (int)await Visible(userId, merchantId).Where(n => !n.Read).CountAsync();

    /// <summary>Unread counts of the channels that have unread notifications</summary>
    public async Task<Dictionary<NotificationChannel, int>> GetUnreadCountByChannelAsync(DbObjectId userId, DbObjectId? merchantId)
    {
        var now = DateTime.UtcNow;
        var filter = Builders<Notification>.Filter.Where(n => n.UserId == userId && !n.Read && (n.ExpiresAt == null || n.ExpiresAt > now));
        if (merchantId is { } merchant)
            filter &= Builders<Notification>.Filter.Where(n => n.MerchantId == merchant);
        var groups = await _dbCentre.GetCollection<Notification>().Aggregate().Match(filter)
            .Group(n => n.Channel, g => new { Channel = g.Key, Count = g.Count() })
            .ToListAsync();
        return groups.ToDictionary(g => g.Channel, g => g.Count);
    }

    /// <summary>Marks the user's notification read (keeping the first ReadAt); false when the user has no such notification</summary>
    public async Task<bool> MarkAsReadAsync(DbObjectId id, DbObjectId userId) =>
        await _dbCentre.GetQuery<Notification>().Where(n => n.Id == id && n.UserId == userId && !n.Read)
            .Set(n => n.Read, true).Set(n => n.ReadAt, DateTime.UtcNow).UpdateAsync() > 0
        || await _dbCentre.GetQuery<Notification>().Where(n => n.Id == id && n.UserId == userId).AnyAsync();

    /// <summary>Marks the user's notification clicked (keeping the first ClickedAt); false when the user has no such notification</summary>
    public async Task<bool> MarkAsClickedAsync(DbObjectId id, DbObjectId userId) =>
        await _dbCentre.GetQuery<Notification>().Where(n => n.Id == id && n.UserId == userId && !n.Clicked)
            .Set(n => n.Clicked, true).Set(n => n.ClickedAt, DateTime.UtcNow).UpdateAsync() > 0
        || await _dbCentre.GetQuery<Notification>().Where(n => n.Id == id && n.UserId == userId).AnyAsync();

    /// <summary>Marks every unread notification of the user (of the merchant, when given) read; gives how many</summary>
    public Task<long> MarkAllAsReadAsync(DbObjectId userId, DbObjectId? merchantId) =>
        Visible(userId, merchantId).Where(n => !n.Read).Set(n => n.Read, true).Set(n => n.ReadAt, DateTime.UtcNow).UpdateAsync();

    public Task<bool> DeleteAsync(DbObjectId id, DbObjectId userId) =>
        _dbCentre.GetQuery<Notification>().Where(n => n.Id == id && n.UserId == userId).DeleteOneAsync();

    public async Task<CampaignNotificationAnalytics> GetCampaignAnalyticsAsync(DbObjectId campaignId) => new()
    {
        CampaignId = campaignId,
        TotalSent = await _dbCentre.GetQuery<Notification>().Where(n => n.CampaignId == campaignId).CountAsync(),
        TotalRead = await _dbCentre.GetQuery<Notification>().Where(n => n.CampaignId == campaignId && n.Read).CountAsync(),
        TotalClicked = await _dbCentre.GetQuery<Notification>().Where(n => n.CampaignId == campaignId && n.Clicked).CountAsync()
    };

    private MongoQuery<Notification> Visible(DbObjectId userId, DbObjectId? merchantId)
    {
        var now = DateTime.UtcNow;
        var query = _dbCentre.GetQuery<Notification>().Where(n => n.UserId == userId && (n.ExpiresAt == null || n.ExpiresAt > now));
        if (merchantId is { } merchant)
            query.Where(n => n.MerchantId == merchant);
        return query;
    }

    private static void Stamp(Notification notification)
    {
        if (notification.CreatedOnUtc == default)
            notification.CreatedOnUtc = DateTime.UtcNow;
        if (notification.CreatedAt == default)
            notification.CreatedAt = notification.CreatedOnUtc;
    }
}
