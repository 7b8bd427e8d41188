/*
 * Tests the notification and e-mail account services end to end against the database and a built
 * web host. InitializeAsync builds a fresh host with TestHost.Build and drops both collections, so
 * each test starts empty; DisposeAsync tears the host down. Services are resolved from the host's
 * container through Get. Notifications are either created through the service or inserted directly
 * by Seed with a chosen age, read state and expiry, then checked through the service's own
 * queries. The two push tests start the host, sign an access token in Connect, and attach a
 * SignalR client before triggering a notification.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using Microsoft.IdentityModel.Tokens;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using TorroZo.Common.Communications;
using TorroZo.Data.Repositories;
using TorroZo.Restme.MongoDb;
using TorroZo.Restme.MongoDb.DataTypes;
using TorroZo.Services.Communications;
using Xunit;

namespace TorroZo.Services.Tests;

/// <summary>
/// Notifications (create, read, unread counts, mark, delete, SignalR pushes through the mapped hub) and e-mail accounts
/// (hosted and IMAP, credentials, update, delete, quota, sync)
/// </summary>
[Collection("db")]
public class NotificationsTests : IAsyncLifetime
{
    /// <summary>
    /// Replaced in every InitializeAsync; the null-forgiving default only silences the compiler
    /// until then.
    /// </summary>
    private WebApplication _app = null!;
    private DbCentre _db = null!;
    /// <summary>
    /// xUnit builds a new class instance per test, so every test gets fresh ids and never sees
    /// another test's merchants or users.
    /// </summary>
    private readonly DbObjectId _merchant = DbObjectId.NewId(), _otherMerchant = DbObjectId.NewId();
    private readonly DbObjectId _alice = DbObjectId.NewId(), _bob = DbObjectId.NewId(), _carol = DbObjectId.NewId();

    /// <summary>
    /// Resolves from the host's root provider on each access, so Notifications and Accounts fetch
    /// the service anew every time they are read.
    /// </summary>
    private T Get<T>() where T : notnull => _app.Services.GetRequiredService<T>();
    private NotificationService Notifications => Get<NotificationService>();
    private EmailAccountService Accounts => Get<EmailAccountService>();

    public async Task InitializeAsync()
    {
        _app = TestHost.Build();
        _db = Get<DbCentre>();
        // Dropping both collections by their mapped names clears anything earlier tests left
        // behind; the "db" collection attribute keeps these tests from running in parallel with
        // others that share the database.
        foreach (var type in new[] { typeof(Notification), typeof(EmailAccount) })
            await _db.Database.DropCollectionAsync(MongoDbCentre.GetCollectionName(type));
    }

    public async Task DisposeAsync() => await _app.DisposeAsync();

    /// <summary>
    /// A minimal request on the Orders channel for the default merchant; tests set any other fields
    /// on the returned object before sending it.
    /// </summary>
    private CreateNotificationRequest Request(DbObjectId user, string title, NotificationChannel channel = NotificationChannel.Orders,
        DbObjectId? merchant = null) =>
        new() { UserId = user, MerchantId = merchant ?? _merchant, Channel = channel, Title = title };

    /// <summary>Seeds a stored notification of the given age, as CreateNotificationAsync would store it</summary>
    private async Task<Notification> Seed(DbObjectId user, string title, NotificationChannel channel = NotificationChannel.Orders,
        DbObjectId? merchant = null, bool read = false, int minutesAgo = 0, DateTime? expiresAt = null)
    {
        // CreatedAt and CreatedOnUtc get the same backdated time, so newest-first ordering holds
        // whichever field the service sorts on; minutesAgo 30 puts a notification 30 minutes
        // before one seeded with 0.
        var at = DateTime.UtcNow.AddMinutes(-minutesAgo);
        // Inserting straight into the collection skips the service, so seeding triggers no hub
        // push and needs no started host.
        return await _db.GetQuery<Notification>().InsertOneAsync(new Notification
        {
            UserId = user, MerchantId = merchant ?? _merchant, Channel = channel, Title = title, Read = read,
            ExpiresAt = expiresAt, CreatedAt = at, CreatedOnUtc = at
        });
    }

    // ---- notifications: jobs

    [Fact]
    public async Task CreateNotification_StoresItForTheUserWithAllPlatforms()
    {
        var order = DbObjectId.NewId();
        var request = Request(_alice, "Order shipped");
        request.Priority = NotificationPriority.High;
        request.AvatarIcon = "truck";
        request.Action = new NotificationAction();
        request.Data = new Dictionary<string, object> { ["orderNumber"] = "RTL-1" };
        request.Tags = ["orders"];
        request.RelatedEntityId = order;
        request.RelatedEntityType = "SalesOrder";

        var created = await Notifications.CreateNotificationAsync(request);

        // Reading back through the service, not from the returned object, proves the fields were
        // actually stored.
        var stored = (await Notifications.GetNotificationByIdAsync(created.Id, _alice))!;
        Assert.False(created.Id.IsEmpty);
        Assert.Equal(("Order shipped", NotificationPriority.High, "truck", "SalesOrder", order), (stored.Title, stored.Priority, stored.AvatarIcon, stored.RelatedEntityType, stored.RelatedEntityId));
        // The request never sets target platforms, so the single-entry list shows the default
        // filled in on creation.
        Assert.Equal([NotificationPlatform.All], stored.TargetPlatforms);
        Assert.Equal(["orders"], stored.Tags);
        Assert.NotNull(stored.Action);
        // The payload dictionary comes back typed as object and must be cast to be indexed.
        Assert.Equal("RTL-1", ((IDictionary<string, object>)stored.Data!)["orderNumber"]);
        Assert.False(stored.Read);
        // Allows one second ahead of now for small clock differences and one minute back for a
        // slow run.
        Assert.InRange(stored.CreatedAt, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow.AddSeconds(1));
    }

    [Fact]
    public async Task CreateBulkNotifications_GivesEachUserACopyOfTheTemplate()
    {
        var campaign = DbObjectId.NewId();
        var product = DbObjectId.NewId();
        // The template's own user id is Empty; the bulk call is expected to replace it with each
        // listed user.
        var template = Request(DbObjectId.Empty, "Spring sale", NotificationChannel.Marketing);
        template.CampaignId = campaign;
        template.AbTestVariant = "B";
        template.RelatedEntityId = product;
        template.RelatedEntityType = "Product";

        var created = await Notifications.CreateBulkNotificationsAsync([_alice, _bob], template);

        // The result keeps the order of the given user ids.
        Assert.Equal([_alice, _bob], created.Select(n => n.UserId));
        foreach (var user in new[] { _alice, _bob })
        {
            var (list, unread) = await Notifications.GetNotificationsAsync(user);
            var stored = Assert.Single(list);
            Assert.Equal(("Spring sale", campaign, "B", product, "Product"), (stored.Title, stored.CampaignId, stored.AbTestVariant, stored.RelatedEntityId, stored.RelatedEntityType));
            Assert.Equal(1, unread);
        }
    }

    [Fact]
    public async Task CreateGroupNotification_StoresItForTheMerchantWithNoUser()
    {
        // The request names a user, yet the group notification must ignore it: it is fetched with
        // an Empty user id and the named user's own list stays empty.
        var request = Request(_alice, "Stock is low", NotificationChannel.System);
        request.AvatarImage = "stock.png";
        request.AvatarColor = "#f00";
        request.Tags = ["stock"];
        request.ExpiresAt = DateTime.UtcNow.AddDays(1);

        var created = await Notifications.CreateGroupNotificationAsync(_merchant, request);

        // Group notifications carry no user, so the lookup passes DbObjectId.Empty as the owner.
        var stored = (await Notifications.GetNotificationByIdAsync(created.Id, DbObjectId.Empty))!;
        Assert.Equal((_merchant, "Stock is low", "stock.png", "#f00"), (stored.MerchantId, stored.Title, stored.AvatarImage, stored.AvatarColor));
        Assert.Equal([NotificationPlatform.All], stored.TargetPlatforms);
        Assert.Equal(["stock"], stored.Tags);
        Assert.NotNull(stored.ExpiresAt);
        Assert.Empty((await Notifications.GetNotificationsAsync(_alice)).Notifications);
    }

    [Fact]
    public async Task GetNotifications_FiltersByMerchantChannelAndReadState_NewestFirst_InPages()
    {
        await Seed(_alice, "old order", minutesAgo: 30);
        await Seed(_alice, "read order", read: true, minutesAgo: 20);
        await Seed(_alice, "security", NotificationChannel.Security, minutesAgo: 10);
        await Seed(_alice, "new order", minutesAgo: 1);
        await Seed(_alice, "other shop", merchant: _otherMerchant);
        await Seed(_bob, "bob's");

        // Under the default merchant there are four of this user's notifications, newest first;
        // three are unread because "read order" was seeded read. "other shop" and the second
        // user's notification are excluded.
        var (all, unread) = await Notifications.GetNotificationsAsync(_alice, _merchant);
        Assert.Equal(["new order", "security", "read order", "old order"], all.Select(n => n.Title));
        Assert.Equal(3, unread);

        // Orders channel and unread only: "security" is on another channel and "read order" is
        // read, leaving "new order" and "old order".
        var (orders, unreadOrders) = await Notifications.GetNotificationsAsync(_alice, _merchant, NotificationChannel.Orders, read: false);
        Assert.Equal(["new order", "old order"], orders.Select(n => n.Title));
        Assert.Equal(2, unreadOrders);

        // Offset 1 skips "new order" and limit 2 takes the next two in newest-first order.
        Assert.Equal(["security", "read order"], (await Notifications.GetNotificationsAsync(_alice, _merchant, limit: 2, offset: 1)).Notifications.Select(n => n.Title));
        // Without a merchant filter the user's fourth notification and "other shop" are all
        // listed, giving 5.
        Assert.Equal(5, (await Notifications.GetNotificationsAsync(_alice)).Notifications.Count);
    }

    [Fact]
    public async Task GetNotificationById_GivesTheUsersNotification()
    {
        var seeded = await Seed(_alice, "hello");

        Assert.Equal("hello", (await Notifications.GetNotificationByIdAsync(seeded.Id, _alice))!.Title);
    }

    [Fact]
    public async Task UnreadCounts_InTotalAndByChannel_OfAMerchantOrAll()
    {
        await Seed(_alice, "o1");
        await Seed(_alice, "o2");
        await Seed(_alice, "read", read: true);
        await Seed(_alice, "m1", NotificationChannel.Marketing);
        await Seed(_alice, "s1", NotificationChannel.Security, merchant: _otherMerchant);
        await Seed(_bob, "bob's");

        // For the default merchant, o1, o2 and m1 are unread; "read" is read and s1 belongs to the
        // other merchant, giving 3. Without a merchant s1 is added, giving 4.
        Assert.Equal(3, await Notifications.GetUnreadCountAsync(_alice, _merchant));
        Assert.Equal(4, await Notifications.GetUnreadCountAsync(_alice));
        // Dictionary equality requires the exact key set, so channels with no unread notification
        // must be absent rather than present with zero.
        Assert.Equal(new Dictionary<NotificationChannel, int> { [NotificationChannel.Orders] = 2, [NotificationChannel.Marketing] = 1 },
            await Notifications.GetUnreadCountByChannelAsync(_alice, _merchant));
        Assert.Equal(new Dictionary<NotificationChannel, int> { [NotificationChannel.Orders] = 2, [NotificationChannel.Marketing] = 1, [NotificationChannel.Security] = 1 },
            await Notifications.GetUnreadCountByChannelAsync(_alice));
    }

    [Fact]
    public async Task MarkAsRead_MarkAllAsRead_AndMarkAsClicked_AreCountedInTheCampaignStatistics()
    {
        var campaign = DbObjectId.NewId();
        var template = Request(DbObjectId.Empty, "Sale");
        template.CampaignId = campaign;
        // Three copies of one campaign template, one per user, all for the default merchant.
        var sent = await Notifications.CreateBulkNotificationsAsync([_alice, _bob, _carol], template);
        // An unread notification of the first user outside the campaign and merchant; it is the 1
        // left in that user's unread count.
        await Seed(_alice, "other shop", merchant: _otherMerchant);

        Assert.True(await Notifications.MarkAsReadAsync(sent[0].Id, _alice));
        Assert.True(await Notifications.MarkAsClickedAsync(sent[0].Id, _alice));
        // The second user has exactly one unread notification under the default merchant, so
        // MarkAllAsRead reports 1.
        Assert.Equal(1, await Notifications.MarkAllAsReadAsync(_bob, _merchant));

        var alices = (await Notifications.GetNotificationByIdAsync(sent[0].Id, _alice))!;
        Assert.True(alices is { Read: true, Clicked: true, ReadAt: not null, ClickedAt: not null });
        Assert.Equal(1, await Notifications.GetUnreadCountAsync(_alice));
        Assert.Equal(0, await Notifications.GetUnreadCountAsync(_bob));
        var stats = await Notifications.GetCampaignAnalyticsAsync(campaign);
        // 3 sent; 2 read (the first user by id, the second through MarkAllAsRead); 1 clicked. The
        // third user's copy stays unread.
        Assert.Equal((campaign, 3L, 2L, 1L), (stats.CampaignId, stats.TotalSent, stats.TotalRead, stats.TotalClicked));
    }

    [Fact]
    public async Task DeleteNotification_RemovesIt()
    {
        var seeded = await Seed(_alice, "bye");

        Assert.True(await Notifications.DeleteNotificationAsync(seeded.Id, _alice));

        Assert.Null(await Notifications.GetNotificationByIdAsync(seeded.Id, _alice));
        // A second delete of the same id reports false rather than throwing.
        Assert.False(await Notifications.DeleteNotificationAsync(seeded.Id, _alice));
    }

    /// <summary>A hub connection signed in with a platform access token carrying the claim</summary>
    private HubConnection Connect(Claim claim)
    {
        // The token is signed with the same configured secret the host validates with; Connect
        // must be called after StartAsync because the hub URL comes from the host's bound
        // addresses.
        var key = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(_app.Configuration["OeCore:AppClientGlobalSecretKey"]!));
        // HS256 token with a fixed issuer and audience and a five-minute lifetime; the single
        // claim decides which group or user the connection is tied to.
        var token = new JwtSecurityTokenHandler().WriteToken(new JwtSecurityToken("TorroZo.Servers.Nexus", "torrozo-platform",
            [claim], expires: DateTime.UtcNow.AddMinutes(5), signingCredentials: new SigningCredentials(key, SecurityAlgorithms.HmacSha256)));
        // AccessTokenProvider hands the token to the SignalR client, which sends it with its
        // connection requests.
        return new HubConnectionBuilder()
            .WithUrl($"{_app.Urls.First()}/hubs/notifications", o => o.AccessTokenProvider = () => Task.FromResult<string?>(token)).Build();
    }

    /// <summary>The hub is mapped at /hubs/notifications; a connection joins the group of the merchant its access token names</summary>
    [Fact]
    public async Task GroupPushes_ReachAConnectedSignalRClientInTheMerchantsGroup()
    {
        // The host must listen before a client can connect; the service tests above never start
        // it.
        await _app.StartAsync();
        await using var connection = Connect(new Claim("torrozo:merchant_id", _merchant.ToString()));
        // RunContinuationsAsynchronously keeps the test's continuation off the SignalR callback
        // thread, and TrySetResult ignores any later pushes instead of throwing.
        var received = new TaskCompletionSource<ExtendedNotification>(TaskCreationOptions.RunContinuationsAsynchronously);
        connection.On<ExtendedNotification>("NewNotification", n => received.TrySetResult(n));
        await connection.StartAsync();

        // The handler is registered and the connection started before creating the notification,
        // otherwise the push could arrive unheard.
        var created = await Notifications.CreateGroupNotificationAsync(_merchant, Request(DbObjectId.Empty, "Stock is low", NotificationChannel.System));

        // WaitAsync fails the test with a timeout after ten seconds instead of hanging if no push
        // arrives.
        var pushed = await received.Task.WaitAsync(TimeSpan.FromSeconds(10));
        // The pushed form differs from the stored one: id as a string, channel and priority as
        // lower-case names, with "medium" as the priority when the request sets none, and a
        // relative time text.
        Assert.Equal((created.Id.ToString(), "Stock is low", "system", "medium", "Just now", false),
            (pushed.Id, pushed.Title, pushed.Channel, pushed.Priority, pushed.Time, pushed.Read));
        // If an assertion fails first this is skipped, but DisposeAsync still disposes the host.
        await _app.StopAsync();
    }

    /// <summary>A connection signed in with a platform access token (its name identifier is the user) gets that user's pushes</summary>
    [Fact]
    public async Task UserPushes_ReachTheUsersSignedInSignalRClient()
    {
        await _app.StartAsync();
        await using var connection = Connect(new Claim(ClaimTypes.NameIdentifier, _alice.ToString()));
        var received = new TaskCompletionSource<ExtendedNotification>(TaskCreationOptions.RunContinuationsAsynchronously);
        var unread = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
        connection.On<ExtendedNotification>("NewNotification", n => received.TrySetResult(n));
        // The unread count push is a separate message from the notification push, so each gets its
        // own completion source.
        connection.On<int>("UnreadCountUpdated", n => unread.TrySetResult(n));
        await connection.StartAsync();

        var created = await Notifications.CreateNotificationAsync(Request(_alice, "Order shipped"));
        Assert.Equal(created.Id.ToString(), (await received.Task.WaitAsync(TimeSpan.FromSeconds(10))).Id);
        await Notifications.MarkAsReadAsync(created.Id, _alice);
        // After marking the only notification read, the pushed unread count is 0.
        Assert.Equal(0, await unread.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        await _app.StopAsync();
    }

    // ---- notifications: rules

    [Fact]
    public async Task AnotherUsersNotification_CannotBeRead_Marked_OrDeleted()
    {
        var seeded = await Seed(_alice, "alice's");

        Assert.Null(await Notifications.GetNotificationByIdAsync(seeded.Id, _bob));
        Assert.False(await Notifications.MarkAsReadAsync(seeded.Id, _bob));
        Assert.False(await Notifications.MarkAsClickedAsync(seeded.Id, _bob));
        Assert.False(await Notifications.DeleteNotificationAsync(seeded.Id, _bob));
        // The second user has nothing, so MarkAllAsRead touches none and returns 0 rather than
        // reaching the first user's notification.
        Assert.Equal(0, await Notifications.MarkAllAsReadAsync(_bob));

        // Confirms none of the refused calls changed the owner's notification.
        Assert.True(await Notifications.GetNotificationByIdAsync(seeded.Id, _alice) is { Read: false, Clicked: false });
    }

    [Fact]
    public async Task MarkingAgain_SucceedsAndKeepsTheFirstTime()
    {
        var seeded = await Seed(_alice, "twice");
        await Notifications.MarkAsReadAsync(seeded.Id, _alice);
        var first = (await Notifications.GetNotificationByIdAsync(seeded.Id, _alice))!.ReadAt;
        // The pause makes a second write produce a different ReadAt, so equal values prove the
        // first time was kept.
        await Task.Delay(20);

        Assert.True(await Notifications.MarkAsReadAsync(seeded.Id, _alice));
        Assert.Equal(first, (await Notifications.GetNotificationByIdAsync(seeded.Id, _alice))!.ReadAt);
        // Nothing is unread after the first mark, so the count of newly marked notifications is 0.
        Assert.Equal(0, await Notifications.MarkAllAsReadAsync(_alice));
    }

    [Fact]
    public async Task ExpiredNotifications_AreNeitherListedNorCounted()
    {
        await Seed(_alice, "expired", expiresAt: DateTime.UtcNow.AddMinutes(-1));
        await Seed(_alice, "current", expiresAt: DateTime.UtcNow.AddDays(1));

        var (list, unread) = await Notifications.GetNotificationsAsync(_alice);
        Assert.Equal(["current"], list.Select(n => n.Title));
        Assert.Equal(1, unread);
        Assert.Equal(1, await Notifications.GetUnreadCountAsync(_alice));
        // The indexer throws if Orders is missing, so this also checks the channel is present with
        // 1.
        Assert.Equal(1, (await Notifications.GetUnreadCountByChannelAsync(_alice))[NotificationChannel.Orders]);
    }

    // ---- e-mail accounts: jobs

    [Fact]
    public async Task CreateHostedAccount_StoresTheAddressLowerCasedAndThePasswordHashed()
    {
        // quotaTotal 500 is checked below; the other defaults expected are active, unverified and
        // spam filter on.
        var account = await Accounts.CreateTorroZoHostedAccountAsync(_merchant, _alice, "Sales@Shop.Example", "s3cret!", "Sales", quotaTotal: 500);

        var stored = (await Accounts.GetAccountByIdAsync(account.Id, _merchant))!;
        Assert.Equal(("sales@shop.example", "Sales", EmailAccountType.TorroZo, 500L, true, false, true), (stored.Email, stored.DisplayName, stored.AccountType, stored.QuotaTotal, stored.IsActive, stored.IsVerified, stored.SpamFilter));
        Assert.NotEqual("s3cret!", stored.PasswordHash);
        Assert.True(Accounts.VerifyPassword("s3cret!", stored.PasswordHash!));
        // Only the case of one letter differs, so the check is case-sensitive.
        Assert.False(Accounts.VerifyPassword("S3cret!", stored.PasswordHash!));
        // salted PBKDF2; a hash stored before that, a single SHA256, still verifies
        Assert.StartsWith("PBKDF2$", stored.PasswordHash);
        // The older format built inline: Base64 of a SHA-256 over the password's UTF-8 bytes, with
        // no salt or prefix.
        Assert.True(Accounts.VerifyPassword("s3cret!", Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes("s3cret!")))));
    }

    [Fact]
    public async Task CreateImapAccount_StoresBothPasswordsEncryptedAndUnverified()
    {
        // Arguments in order: merchant, no user, address, display name, then IMAP host, port,
        // user, password, SSL flag, then SMTP host, port, user, password, TLS flag.
        var account = await Accounts.CreateImapAccountAsync(_merchant, null, "Me@Mail.Example", "Me",
            "imap.mail.example", 993, "me", "imap-pass", true, "smtp.mail.example", 587, "me", "smtp-pass", true);

        var stored = (await Accounts.GetAccountByIdAsync(account.Id, _merchant))!;
        Assert.Equal(("me@mail.example", EmailAccountType.Imap, false), (stored.Email, stored.AccountType, stored.IsVerified));
        Assert.Equal(("imap.mail.example", 993, "me", true), (stored.ImapConfig!.Host, stored.ImapConfig.Port, stored.ImapConfig.Username, stored.ImapConfig.UseSsl));
        Assert.Equal(("smtp.mail.example", 587, true), (stored.SmtpConfig!.Host, stored.SmtpConfig.Port, stored.SmtpConfig.UseTls));
        Assert.NotEqual("imap-pass", stored.ImapConfig.PasswordEncrypted);
        Assert.Equal("imap-pass", Accounts.DecryptPassword(stored.ImapConfig.PasswordEncrypted));
        Assert.Equal("smtp-pass", Accounts.DecryptPassword(stored.SmtpConfig.PasswordEncrypted));

        // the key is the setting OeCore:EmailEncryptionKey: under another key the stored password does not come back
        await using var other = TestHost.Build("--OeCore:EmailEncryptionKey=another-key");
        // A wrong key may either yield other text or throw CryptographicException; both outcomes
        // are accepted, only getting the password back would fail.
        try { Assert.NotEqual("imap-pass", other.Services.GetRequiredService<EmailAccountService>().DecryptPassword(stored.ImapConfig.PasswordEncrypted)); }
        catch (CryptographicException) { }
    }

    [Fact]
    public async Task GetAccounts_OfTheMerchantOrOneUser_ActiveOnlyUnlessAsked()
    {
        await Accounts.CreateTorroZoHostedAccountAsync(_merchant, _alice, "alice@shop.example", "p", "Alice");
        var off = await Accounts.CreateTorroZoHostedAccountAsync(_merchant, _alice, "alice2@shop.example", "p", "Alice 2");
        await Accounts.CreateTorroZoHostedAccountAsync(_merchant, _bob, "bob@shop.example", "p", "Bob");
        await Accounts.CreateTorroZoHostedAccountAsync(_otherMerchant, _alice, "alice@other.example", "p", "Alice elsewhere");
        // The second address is deactivated so the default listing must drop it.
        await Accounts.UpdateAccountAsync(off.Id, _merchant, isActive: false);

        // Inactive accounts and the other merchant's are excluded. Both expected orders fit
        // ascending ordinal order by address: '2' sorts before '@', so "alice2@" comes before
        // "alice@".
        Assert.Equal(["alice@shop.example", "bob@shop.example"], (await Accounts.GetAccountsAsync(_merchant)).Select(a => a.Email));
        Assert.Equal(3, (await Accounts.GetAccountsAsync(_merchant, includeInactive: true)).Count);
        Assert.Equal(["alice2@shop.example", "alice@shop.example"], (await Accounts.GetAccountsAsync(_merchant, _alice, includeInactive: true)).Select(a => a.Email));
    }

    [Fact]
    public async Task UpdateAccount_ChangesOnlyTheGivenFields()
    {
        var account = await Accounts.CreateTorroZoHostedAccountAsync(_merchant, _alice, "info@shop.example", "p", "Info", quotaTotal: 100);

        // Only the named optional arguments are passed; quota, active flag and password must stay
        // as created.
        var updated = await Accounts.UpdateAccountAsync(account.Id, _merchant, displayName: "Information", autoResponder: true, autoResponderMessage: "Away", spamFilter: false);

        var stored = (await Accounts.GetAccountByIdAsync(account.Id, _merchant))!;
        Assert.Equal(("Information", 100L, true, true, "Away", false), (stored.DisplayName, stored.QuotaTotal, stored.IsActive, stored.AutoResponder, stored.AutoResponderMessage, stored.SpamFilter));
        // The update must not rehash or clear the password.
        Assert.Equal(account.PasswordHash, stored.PasswordHash);
        Assert.NotNull(updated.UpdatedOnUtc);
    }

    [Fact]
    public async Task DeleteAccount_HidesItAndFreesTheAddress()
    {
        var account = await Accounts.CreateTorroZoHostedAccountAsync(_merchant, _alice, "old@shop.example", "p", "Old");

        Assert.True(await Accounts.DeleteAccountAsync(account.Id, _merchant));

        Assert.Null(await Accounts.GetAccountByIdAsync(account.Id, _merchant));
        Assert.Empty(await Accounts.GetAccountsAsync(_merchant, includeInactive: true));
        Assert.False(await Accounts.DeleteAccountAsync(account.Id, _merchant));
        // The record is still in the collection with IsDeleted set, so deletion is a flag the
        // service's queries filter out.
        Assert.Equal(1, await _db.GetQuery<EmailAccount>().Where(a => a.Id == account.Id && a.IsDeleted).CountAsync());
        // Recreating the same address must not throw, so the uniqueness check ignores deleted
        // accounts.
        await Accounts.CreateTorroZoHostedAccountAsync(_merchant, _alice, "old@shop.example", "p", "Old again");
    }

    [Fact]
    public async Task QuotaUsed_IsExceededAtTheTotal_AndLastSyncIsStored()
    {
        var account = await Accounts.CreateTorroZoHostedAccountAsync(_merchant, _alice, "full@shop.example", "p", "Full", quotaTotal: 100);
        var synced = new DateTime(2025, 3, 4, 5, 6, 7, DateTimeKind.Utc);

        // The quota and last sync updates take only the account id, without a merchant.
        await Accounts.UpdateQuotaUsedAsync(account.Id, 99);
        // 99 of 100 is under quota; at 100 it counts as exceeded, so the test is used >= total.
        Assert.False(await Accounts.IsQuotaExceededAsync(account.Id, _merchant));
        await Accounts.UpdateQuotaUsedAsync(account.Id, 100);
        Assert.True(await Accounts.IsQuotaExceededAsync(account.Id, _merchant));
        await Accounts.UpdateLastSyncAsync(account.Id, synced);

        var stored = (await Accounts.GetAccountByIdAsync(account.Id, _merchant))!;
        Assert.Equal((100L, synced), (stored.QuotaUsed, stored.LastSyncUtc));
    }

    // ---- e-mail accounts: rules

    [Fact]
    public async Task AnAddress_IsUniqueWithinAMerchantInAnyCase()
    {
        await Accounts.CreateTorroZoHostedAccountAsync(_merchant, _alice, "team@shop.example", "p", "Team");

        // The same address in another case, by another user and as an IMAP account, all collide
        // within one merchant.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Accounts.CreateTorroZoHostedAccountAsync(_merchant, _bob, "TEAM@shop.example", "p", "Team"));
        await Assert.ThrowsAsync<InvalidOperationException>(() => Accounts.CreateImapAccountAsync(_merchant, _bob, "Team@Shop.Example", "Team",
            "imap.example", 993, "u", "p", true, "smtp.example", 587, "u", "p", true));
        // The same address under another merchant is accepted.
        await Accounts.CreateTorroZoHostedAccountAsync(_otherMerchant, _bob, "team@shop.example", "p", "Team");
    }

    [Fact]
    public async Task AnotherMerchantsAccount_CannotBeRead_Updated_OrDeleted()
    {
        var account = await Accounts.CreateTorroZoHostedAccountAsync(_merchant, _alice, "mine@shop.example", "p", "Mine");

        Assert.Null(await Accounts.GetAccountByIdAsync(account.Id, _otherMerchant));
        // Reads and deletes of a foreign account report null or false, but an update throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Accounts.UpdateAccountAsync(account.Id, _otherMerchant, displayName: "Theirs"));
        Assert.False(await Accounts.DeleteAccountAsync(account.Id, _otherMerchant));
        // A foreign account reports not exceeded rather than throwing.
        Assert.False(await Accounts.IsQuotaExceededAsync(account.Id, _otherMerchant));

        // The account is unchanged after every refused call.
        Assert.Equal("Mine", (await Accounts.GetAccountByIdAsync(account.Id, _merchant))!.DisplayName);
    }
}
