/*
 * Stores notifications through a repository and, when a SignalR hub context is injected, pushes
 * them and their read, delete and unread-count changes to connected clients. Each create method
 * copies a request onto a Notification, saves it first and then pushes the saved copy. The push
 * goes to one user, to each user of a bulk list, or to the merchant_{id} group that
 * NotificationHub puts each connection into when it connects. Pushed payloads are flattened into
 * ExtendedNotification, with lowercase channel and priority names and a relative time string.
 * Query methods pass straight through to the repository, and every push is skipped when no hub
 * context was supplied.
 */
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;
using TorroZo.Common.Communications;
using TorroZo.Data.Repositories.Communications;
using TorroZo.Utilities.DatabaseObjectIds;

namespace TorroZo.Services.Communications;

/// <summary>
/// Notification request model
/// </summary>
public class CreateNotificationRequest
{
    public DbObjectId UserId { get; set; }
    public DbObjectId MerchantId { get; set; }
    public NotificationChannel Channel { get; set; }
    /// <summary>
    /// Defaults to Medium when the caller does not set a priority, so omitted priorities never
    /// reach storage unset.
    /// </summary>
    public NotificationPriority Priority { get; set; } = NotificationPriority.Medium;
    public string Title { get; set; } = string.Empty;
    public string? Subtitle { get; set; }
    public string? Body { get; set; }
    public string? AvatarImage { get; set; }
    public string? AvatarIcon { get; set; }
    public string? AvatarText { get; set; }
    public string? AvatarColor { get; set; }
    public NotificationAction? Action { get; set; }
    public object? Data { get; set; }
    /// <summary>
    /// When left null, each create method replaces it with a one-element list holding
    /// NotificationPlatform.All.
    /// </summary>
    public List<NotificationPlatform>? TargetPlatforms { get; set; }
    public DateTime? ExpiresAt { get; set; }
    public List<DbObjectId>? SegmentIds { get; set; }
    public List<string>? Tags { get; set; }
    public DbObjectId? RelatedEntityId { get; set; }
    public string? RelatedEntityType { get; set; }
    public DbObjectId? CampaignId { get; set; }
    public string? AbTestVariant { get; set; }
}

/// <summary>
/// Extended notification model with computed properties
/// </summary>
public class ExtendedNotification
{
    public string Id { get; set; } = string.Empty;
    /// <summary>
    /// Filled from the enum name lowercased, e.g. NotificationChannel value Medium-style names
    /// arrive as "medium", so clients must compare in lowercase.
    /// </summary>
    public string Channel { get; set; } = string.Empty;
    public string Priority { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string? Subtitle { get; set; }
    /// <summary>
    /// A display string computed once at push time, such as "3 minutes ago"; it does not update on
    /// the client afterwards.
    /// </summary>
    public string Time { get; set; } = string.Empty;
    public bool Read { get; set; }
    public DateTime CreatedAt { get; set; }
    public string? AvatarImage { get; set; }
    public string? AvatarIcon { get; set; }
    public string? AvatarText { get; set; }
    public string? AvatarColor { get; set; }
    public NotificationAction? Action { get; set; }
    public object? Data { get; set; }
}

/// <summary>
/// SignalR Hub for real-time notification delivery
/// </summary>
public class NotificationHub : Hub
{
    /// <summary>Each connection joins the group of the merchant its access token names, so group pushes reach it</summary>
    public override async Task OnConnectedAsync()
    {
        // The group name built below must match the one CreateGroupNotificationAsync pushes to, so
        // the claim text has to equal the merchant id's ToString form for group pushes to arrive.
        var merchantId = Context.User?.FindFirst("torrozo:merchant_id")?.Value;
        // Connections without the claim, or with an empty value, join no group and only get
        // user-targeted pushes.
        if (!string.IsNullOrEmpty(merchantId))
            await Groups.AddToGroupAsync(Context.ConnectionId, $"merchant_{merchantId}");
        await base.OnConnectedAsync();
    }
}

/// <summary>
/// Notification service
/// </summary>
public class NotificationService : IOEliteService
{
    private readonly ILogger<NotificationService> _logger;
    private readonly NotificationRepository _notificationRepository;
    /// <summary>
    /// Optional: when the container supplies no hub context, every method still stores and reads
    /// data but all real-time pushes are skipped.
    /// </summary>
    private readonly IHubContext<NotificationHub>? _hubContext;

    public NotificationService(
        ILogger<NotificationService> logger,
        NotificationRepository notificationRepository,
        IHubContext<NotificationHub>? hubContext = null)
    {
        _logger = logger;
        _notificationRepository = notificationRepository;
        _hubContext = hubContext;
    }

    /// <summary>
    /// Create and send a notification
    /// </summary>
    public async Task<Notification> CreateNotificationAsync(CreateNotificationRequest request)
    {
        var notification = new Notification
        {
            UserId = request.UserId,
            MerchantId = request.MerchantId,
            Channel = request.Channel,
            Priority = request.Priority,
            Title = request.Title,
            Subtitle = request.Subtitle,
            Body = request.Body,
            AvatarImage = request.AvatarImage,
            AvatarIcon = request.AvatarIcon,
            AvatarText = request.AvatarText,
            AvatarColor = request.AvatarColor,
            Action = request.Action,
            Data = request.Data,
            TargetPlatforms = request.TargetPlatforms ?? new List<NotificationPlatform> { NotificationPlatform.All },
            ExpiresAt = request.ExpiresAt,
            SegmentIds = request.SegmentIds,
            Tags = request.Tags,
            RelatedEntityId = request.RelatedEntityId,
            RelatedEntityType = request.RelatedEntityType,
            CampaignId = request.CampaignId,
            AbTestVariant = request.AbTestVariant
        };

        // The notification is saved before any push, so the pushed copy is the one the repository
        // returned; if the push then throws, the record is already stored and the exception
        // reaches the caller.
        var created = await _notificationRepository.CreateAsync(notification);

        // Send real-time notification via SignalR if hub context is available
        if (_hubContext != null)
        {
            // Targets the user through SignalR's user id mapping, so the id's string form must
            // match what that mapping yields for the user's connections.
            await PushToUserAsync(request.UserId.ToString(), created);
        }

        // Runs only after the push completes, so a failed push leaves no log entry for a
        // notification that was in fact stored.
        _logger.LogInformation(
            "Created {Channel} notification for user {UserId}: {Title}",
            request.Channel, request.UserId, request.Title
        );

        return created;
    }

    /// <summary>
    /// Create bulk notifications for multiple users (campaign)
    /// </summary>
    public async Task<List<Notification>> CreateBulkNotificationsAsync(
        List<DbObjectId> userIds,
        CreateNotificationRequest template)
    {
        // Fields such as Data, Tags, SegmentIds and Action are shared by reference from the
        // template across all built notifications; only a null TargetPlatforms gets a fresh list
        // per user.
        var notifications = userIds.Select(userId => new Notification
        {
            UserId = userId,
            MerchantId = template.MerchantId,
            Channel = template.Channel,
            Priority = template.Priority,
            Title = template.Title,
            Subtitle = template.Subtitle,
            Body = template.Body,
            AvatarImage = template.AvatarImage,
            AvatarIcon = template.AvatarIcon,
            AvatarText = template.AvatarText,
            AvatarColor = template.AvatarColor,
            Action = template.Action,
            Data = template.Data,
            TargetPlatforms = template.TargetPlatforms ?? new List<NotificationPlatform> { NotificationPlatform.All },
            ExpiresAt = template.ExpiresAt,
            SegmentIds = template.SegmentIds,
            Tags = template.Tags,
            RelatedEntityId = template.RelatedEntityId,
            RelatedEntityType = template.RelatedEntityType,
            CampaignId = template.CampaignId,
            AbTestVariant = template.AbTestVariant
        }).ToList();

        // Pushing waits until the whole batch is saved, so no user is notified for a record that
        // was not stored.
        var created = await _notificationRepository.CreateManyAsync(notifications);

        // Send real-time notifications
        if (_hubContext != null)
        {
            foreach (var notification in created)
            {
                // Pushes run one after another, awaiting each, so a large batch takes one round
                // trip per user and a throw stops the remaining pushes.
                await PushToUserAsync(notification.UserId.ToString(), notification);
            }
        }

        // The logged count comes from the input ids, not from the number of records the repository
        // returned.
        _logger.LogInformation(
            "Created bulk {Channel} notifications for {Count} users (Campaign: {CampaignId})",
            template.Channel, userIds.Count, template.CampaignId
        );

        return created;
    }

    /// <summary>
    /// Create merchant-wide notification (e.g., for all users of a merchant)
    /// </summary>
    public async Task<Notification> CreateGroupNotificationAsync(
        DbObjectId merchantId,
        CreateNotificationRequest request)
    {
        // The record carries DbObjectId.Empty as its user, so per-user queries filtered by a real
        // user id will not match it by user.
        var notification = new Notification
        {
            UserId = DbObjectId.Empty, // Group notification, no specific user
            MerchantId = merchantId,
            Channel = request.Channel,
            Priority = request.Priority,
            Title = request.Title,
            Subtitle = request.Subtitle,
            Body = request.Body,
            AvatarImage = request.AvatarImage,
            AvatarIcon = request.AvatarIcon,
            AvatarText = request.AvatarText,
            AvatarColor = request.AvatarColor,
            Action = request.Action,
            Data = request.Data,
            TargetPlatforms = request.TargetPlatforms ?? new List<NotificationPlatform> { NotificationPlatform.All },
            ExpiresAt = request.ExpiresAt,
            SegmentIds = request.SegmentIds,
            Tags = request.Tags,
            RelatedEntityId = request.RelatedEntityId,
            RelatedEntityType = request.RelatedEntityType,
            CampaignId = request.CampaignId,
            AbTestVariant = request.AbTestVariant
        };

        var created = await _notificationRepository.CreateAsync(notification);

        // Send group notification via SignalR
        if (_hubContext != null)
        {
            // Reaches only connections that NotificationHub added to this group, i.e. those whose
            // merchant claim equals this id's string form.
            await PushToGroupAsync($"merchant_{merchantId}", created);
        }

        return created;
    }

    /// <summary>
    /// Get notifications for a user with pagination
    /// </summary>
    public async Task<(NotificationCollection Notifications, int UnreadCount)> GetNotificationsAsync(
        DbObjectId userId,
        DbObjectId? merchantId = null,
        NotificationChannel? channel = null,
        bool? read = null,
        int limit = 50,
        int offset = 0)
    {
        // The fifth repository argument is always passed as null here, so callers of this method
        // cannot set it; limit 50 and offset 0 give the first page by default.
        return await _notificationRepository.GetByUserIdAsync(
            userId, merchantId, channel, read, null, limit, offset
        );
    }

    /// <summary>
    /// Get notification by ID
    /// </summary>
    public async Task<Notification?> GetNotificationByIdAsync(DbObjectId notificationId, DbObjectId userId)
    {
        // Passes the user id along with the notification id, so the lookup is made per user as
        // well as per notification.
        return await _notificationRepository.GetByIdAsync(notificationId, userId);
    }

    /// <summary>
    /// Get unread notification count
    /// </summary>
    public async Task<int> GetUnreadCountAsync(DbObjectId userId, DbObjectId? merchantId = null)
    {
        return await _notificationRepository.GetUnreadCountAsync(userId, merchantId);
    }

    /// <summary>
    /// Get unread counts by channel
    /// </summary>
    public async Task<Dictionary<NotificationChannel, int>> GetUnreadCountByChannelAsync(
        DbObjectId userId,
        DbObjectId? merchantId = null)
    {
        return await _notificationRepository.GetUnreadCountByChannelAsync(userId, merchantId);
    }

    /// <summary>
    /// Mark notification as read
    /// </summary>
    public async Task<bool> MarkAsReadAsync(DbObjectId notificationId, DbObjectId userId)
    {
        // The pushes below run only when the repository reports a change, so repeating the call on
        // an already-read or unknown notification sends nothing.
        var marked = await _notificationRepository.MarkAsReadAsync(notificationId, userId);

        // Send real-time update via SignalR
        if (marked && _hubContext != null)
        {
            // The read event goes out before the new count, letting clients update the item first
            // and then the badge.
            await _hubContext.Clients.User(userId.ToString())
                .SendAsync("NotificationRead", notificationId.ToString());
            
            // Update unread count
            var unreadCount = await GetUnreadCountAsync(userId);
            await _hubContext.Clients.User(userId.ToString())
                .SendAsync("UnreadCountUpdated", unreadCount);
        }

        return marked;
    }

    /// <summary>
    /// Mark all notifications as read for a user
    /// </summary>
    public async Task<long> MarkAllAsReadAsync(DbObjectId userId, DbObjectId? merchantId = null)
    {
        // Unlike the single-item version, the update is pushed even when no rows changed, and the
        // count is taken without the merchantId passed in.
        var count = await _notificationRepository.MarkAllAsReadAsync(userId, merchantId);

        // Send real-time update via SignalR
        if (_hubContext != null)
        {
            await _hubContext.Clients.User(userId.ToString())
                .SendAsync("UnreadCountUpdated", await GetUnreadCountAsync(userId));
        }

        return count;
    }

    /// <summary>
    /// Mark notification as clicked
    /// </summary>
    public async Task<bool> MarkAsClickedAsync(DbObjectId notificationId, DbObjectId userId)
    {
        // Clicking sends no real-time event, unlike read and delete.
        return await _notificationRepository.MarkAsClickedAsync(notificationId, userId);
    }

    /// <summary>
    /// Delete notification
    /// </summary>
    public async Task<bool> DeleteNotificationAsync(DbObjectId notificationId, DbObjectId userId)
    {
        var deleted = await _notificationRepository.DeleteAsync(notificationId, userId);

        // Send real-time update via SignalR
        if (deleted && _hubContext != null)
        {
            // Same order as MarkAsReadAsync: the deletion event first, then a fresh unread count
            // taken with no merchant filter.
            await _hubContext.Clients.User(userId.ToString())
                .SendAsync("NotificationDeleted", notificationId.ToString());
            
            // Update unread count
            var unreadCount = await GetUnreadCountAsync(userId);
            await _hubContext.Clients.User(userId.ToString())
                .SendAsync("UnreadCountUpdated", unreadCount);
        }

        return deleted;
    }

    /// <summary>
    /// Push notification to specific user via SignalR
    /// </summary>
    public async Task PushToUserAsync(string userId, Notification notification)
    {
        // Checked again here because this method is public and may be called directly, not only
        // from the create methods that already check.
        if (_hubContext == null)
            return;

        // The mapping omits Body and the targeting fields, so clients receive only the display
        // fields of ExtendedNotification.
        var extendedNotification = MapToExtendedNotification(notification);
        
        await _hubContext.Clients.User(userId)
            .SendAsync("NewNotification", extendedNotification);

        _logger.LogInformation(
            "Pushed notification {NotificationId} to user {UserId} via SignalR",
            notification.Id, userId
        );
    }

    /// <summary>
    /// Push notification to group (e.g., merchant)
    /// </summary>
    public async Task PushToGroupAsync(string groupName, Notification notification)
    {
        if (_hubContext == null)
            return;

        var extendedNotification = MapToExtendedNotification(notification);
        
        // Sends to every connection currently in the group; connections that join later do not
        // receive this push.
        await _hubContext.Clients.Group(groupName)
            .SendAsync("NewNotification", extendedNotification);

        _logger.LogInformation(
            "Pushed notification {NotificationId} to group {GroupName} via SignalR",
            notification.Id, groupName
        );
    }

    /// <summary>
    /// Get campaign performance analytics
    /// </summary>
    public async Task<Data.Repositories.Communications.CampaignNotificationAnalytics> GetCampaignAnalyticsAsync(
        DbObjectId campaignId)
    {
        // Passed straight to the repository; the return type is qualified with its namespace in
        // the signature.
        return await _notificationRepository.GetCampaignAnalyticsAsync(campaignId);
    }

    // Private helper methods

    private ExtendedNotification MapToExtendedNotification(Notification notification)
    {
        // Called once per push, so Time reflects the moment of sending, not of creation.
        return new ExtendedNotification
        {
            Id = notification.Id.ToString(),
            Channel = notification.Channel.ToString().ToLowerInvariant(),
            Priority = notification.Priority.ToString().ToLowerInvariant(),
            Title = notification.Title,
            Subtitle = notification.Subtitle,
            Time = GetRelativeTime(notification.CreatedAt),
            Read = notification.Read,
            CreatedAt = notification.CreatedAt,
            AvatarImage = notification.AvatarImage,
            AvatarIcon = notification.AvatarIcon,
            AvatarText = notification.AvatarText,
            AvatarColor = notification.AvatarColor,
            Action = notification.Action,
            Data = notification.Data
        };
    }

    private string GetRelativeTime(DateTime dateTime)
    {
        // DateTime subtraction ignores Kind, so CreatedAt is treated as UTC; a CreatedAt in the
        // future gives a negative span and falls into "Just now".
        var timeSpan = DateTime.UtcNow - dateTime;

        if (timeSpan.TotalMinutes < 1)
            return "Just now";
        // Values are truncated, not rounded: a 90-second span gives TotalMinutes 1.5, hence "1
        // minute ago" with no plural s.
        if (timeSpan.TotalMinutes < 60)
            return $"{(int)timeSpan.TotalMinutes} minute{((int)timeSpan.TotalMinutes == 1 ? "" : "s")} ago";
        // Example: 150 minutes is 2.5 hours, truncated to "2 hours ago".
        if (timeSpan.TotalHours < 24)
            return $"{(int)timeSpan.TotalHours} hour{((int)timeSpan.TotalHours == 1 ? "" : "s")} ago";
        if (timeSpan.TotalDays < 7)
            return $"{(int)timeSpan.TotalDays} day{((int)timeSpan.TotalDays == 1 ? "" : "s")} ago";
        // Weeks are whole days over 7, truncated: 10 days gives 1.43, so "1 week ago"; 29 days
        // gives "4 weeks ago".
        if (timeSpan.TotalDays < 30)
            return $"{(int)(timeSpan.TotalDays / 7)} week{((int)(timeSpan.TotalDays / 7) == 1 ? "" : "s")} ago";

        // At 30 days or more an absolute date is shown, formatted with the current culture's month
        // names, e.g. "Mar 4, 2024" style output.
        return dateTime.ToString("MMM d, yyyy");
    }
}
