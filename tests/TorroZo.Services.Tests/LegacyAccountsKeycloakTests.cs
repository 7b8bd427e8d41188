/*
 * Tests the legacy account services on MongoDB, and KeycloakService against the sign-in server
 * named in configuration. xUnit makes a new instance for each test and calls InitializeAsync
 * first, so every test gets its own app and empty merchant, user, app client and token
 * collections. Keycloak is never reset, so Keycloak users, merchant names and group names carry
 * the per-instance run tag. MongoDB data is seeded straight through DbCentre queries, and
 * assertions go through the registered services. KeycloakService is built by the test from the
 * Keycloak settings section rather than taken from the container.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens;
using TorroZo.Common;
using TorroZo.Common.Accounts;
using TorroZo.Common.Global;
using TorroZo.Common.Platform;
using TorroZo.Common.Security;
using TorroZo.Data.Repositories;
using TorroZo.Restme.MongoDb;
using TorroZo.Restme.MongoDb.DataTypes;
using TorroZo.Services.Accounts;
using TorroZo.Services.Accounts.Strategies;
using TorroZo.Services.Platform;
using Xunit;

namespace TorroZo.Services.Tests;

/// <summary>
/// Legacy accounts (merchants, users, app clients and tokens) on MongoDB, and KeycloakService against the sign-in
/// stand-in named by the configuration section Keycloak (stubs/keycloak)
/// </summary>
[Collection("db")]
public class LegacyAccountsKeycloakTests : IAsyncLifetime
{
    /// <summary>
    /// Every Keycloak user created here signs in with this password, and the reset test checks that
    /// it stops working after a reset.
    /// </summary>
    private const string Password = "Secret-1";
    /// <summary>
    /// Eight hex characters from a new GUID. They are added to usernames, emails, merchant names
    /// and group names, because CreateUserAsync throws and CreateGroupAsync returns an empty id
    /// when a name from a previous run already exists.
    /// </summary>
    private readonly string _run = Guid.NewGuid().ToString("N")[..8]; // the stand-in keeps its realm between runs
    /// <summary>
    /// These three fields are set in InitializeAsync, which xUnit awaits before each test, so null!
    /// is never seen by a test body.
    /// </summary>
    private WebApplication _app = null!;
    private DbCentre _db = null!;
    private KeycloakService _keycloak = null!;

    /// <summary>
    /// Resolves from the app's root container. It is used for the services under test, DbCentre,
    /// OeCore and the logger factory.
    /// </summary>
    private T Get<T>() where T : notnull => _app.Services.GetRequiredService<T>();

    /// <summary>
    /// Inserts each item with its own InsertOneAsync and awaits them together, so no test may rely
    /// on the order in which seeded rows were written.
    /// </summary>
    private Task Seed<T>(params T[] items) => Task.WhenAll(items.Select(i => _db.GetQuery<T>().InsertOneAsync(i)));

    public async Task InitializeAsync()
    {
        // Gives a fresh app per test, and DisposeAsync disposes it.
        _app = TestHost.Build();
        _db = Get<DbCentre>();
        // OeCore must be resolved before any test reads OeCore.Presets statically, as the group
        // test does for the predefined platform account id.
        Get<OeCore>(); // binds OeCore.Presets
        // Collections are dropped by their mapped names, so lookups by legacy id only see what
        // this test seeds.
        foreach (var type in new[] { typeof(MerchantAccount), typeof(User), typeof(AppClient), typeof(AppToken) })
            await _db.Database.DropCollectionAsync(MongoDbCentre.GetCollectionName(type));
        // As the start registers it
        var settings = _app.Configuration.GetSection("Keycloak").Get<KeycloakSettings>()!;
        // ActivatorUtilities takes the new HttpClient and the settings as explicit arguments, and
        // fills any other constructor parameters from the container.
        _keycloak = ActivatorUtilities.CreateInstance<KeycloakService>(_app.Services, new HttpClient(), settings);
    }

    /// <summary>
    /// Only the app is disposed; users and groups made in Keycloak stay there.
    /// </summary>
    public async Task DisposeAsync() => await _app.DisposeAsync();

    /// <summary>
    /// Builds an unsaved merchant with a new id and sales channel 3. Keycloak tests pass it without
    /// seeding, and its LegacyId and Name form its group name.
    /// </summary>
    private static MerchantAccount Merchant(long legacyId, string name) =>
        new() { Id = DbObjectId.NewId(), LegacyId = legacyId, Name = name, DefaultSalesChannelId = 3 };

    private User NewUser(string name) => new()
    {
        Id = DbObjectId.NewId(), LegacyId = Random.Shared.NextInt64(1, long.MaxValue), Username = $"{name}-{_run}@shop.test",
        Email = $"{name}-{_run}@shop.test", AssociatedContactFirstName = name
    };

    /// <summary>Keeps the errors logged while it is a provider of the app's logger factory</summary>
    private sealed class ErrorLog : ILoggerProvider, ILogger
    {
        /// <summary>
        /// A concurrent queue, because loggers may be called from several threads at once.
        /// </summary>
        public readonly System.Collections.Concurrent.ConcurrentQueue<string> Messages = new();
        /// <summary>
        /// The same instance serves every category, so all errors land in one queue.
        /// </summary>
        public ILogger CreateLogger(string categoryName) => this;
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        /// <summary>
        /// Only Error and Critical pass, so routine logging from the services is not kept.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Error;
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            // Log checks the level again, because a caller may call Log without asking IsEnabled.
            if (IsEnabled(logLevel))
                Messages.Enqueue(formatter(state, exception));
        }
        public void Dispose() { }
    }

    /// <summary>
    /// Takes the middle segment of the JWT (the claims), base64url-decodes it to text and parses it
    /// as JSON. The signature is not checked; tests only read claims such as sub and email.
    /// </summary>
    private static JsonElement Payload(string jwt) =>
        JsonDocument.Parse(Base64UrlEncoder.Decode(jwt.Split('.')[1])).RootElement;

    [Fact]
    public async Task MerchantAccountIsFoundByLegacyId()
    {
        // Legacy ids 7 and 8 are seeded, so 9 has no match and the lookup returns null rather than
        // throwing.
        await Seed(Merchant(7, "Shop One"), Merchant(8, "Shop Two"));

        Assert.Equal("Shop Two", (await Get<MerchantService>().GetMerchantAccountAsync(8)).Name);
        Assert.Null(await Get<MerchantService>().GetMerchantAccountAsync(9));
    }

    [Fact]
    public async Task UserIsFoundByIdOrEmailNarrowedByAccountAndChannel()
    {
        // The two emails differ only in case. User 21 has owner 7 and channel 3; user 22 has owner
        // 8 and channel 4.
        await Seed(new User { LegacyId = 21, OwnerAccountId = 7, SalesChannelId = 3, Username = "anna", Email = "Anna@Shop.test" },
            new User { LegacyId = 22, OwnerAccountId = 8, SalesChannelId = 4, Username = "anna8", Email = "anna@shop.test" });
        var users = Get<UserService>();

        Assert.Equal("anna", (await users.GetUserAsync(userId: 21)).Username);
        Assert.Equal(21, (await users.GetUserAsync(email: "ANNA@shop.test", ownerAccountId: 7)).LegacyId);
        // The same email narrowed by channel 4 leaves only user 22.
        Assert.Equal(22, (await users.GetUserAsync(email: "anna@shop.test", salesChannelId: 4)).LegacyId);
        // The id matches user 21, but its owner is 7, so the owner filter 8 excludes it and the
        // result is null.
        Assert.Null(await users.GetUserAsync(userId: 21, ownerAccountId: 8));
        Assert.Null(await users.GetUserAsync(email: "bob@shop.test"));
    }

    [Fact]
    public async Task AppClientSignsInWithClientCredentialsAndGetsJwtAndStoredRefreshToken()
    {
        // AccountId 7 and SiteId 11 are expected back as the MerchantId and SiteId claims of the
        // access token.
        await Seed(new AppClient { LegacyId = 31, ClientId = "site-app", ClientSecret = "s3cret", AccountId = 7, SiteId = 11, Type = "Site", ConsentType = "Implicit" });
        var clients = Get<AppClientService>();
        var core = Get<OeCore>();

        var answer = await clients.AuthenticateAppClientAsync("site-app", "s3cret");

        // MapInboundClaims false keeps claim names such as sub as written. The key is the UTF-8
        // bytes of AppClientGlobalSecretKey, and the issuer comes from OeCore; the test expects
        // audience oe-site for this client. Lifetime is checked by default, so the token must not
        // have expired.
        var principal = new JwtSecurityTokenHandler { MapInboundClaims = false }.ValidateToken(answer.AccessToken, new TokenValidationParameters
        {
            IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(core.AppClientGlobalSecretKey)),
            ValidIssuer = core.AppClientTorroZoApiIssuer, ValidAudience = "oe-site"
        }, out _);
        Assert.Equal("site-app", principal.FindFirst("sub")!.Value);
        Assert.Equal("7", principal.FindFirst("MerchantId")!.Value);
        Assert.Equal("11", principal.FindFirst("SiteId")!.Value);
        // ExpiresIn is in seconds, so the configured minutes are multiplied by 60; for example, 60
        // minutes gives 3600.
        Assert.Equal(core.AppClientAccessTokenExpiryInMinutes * 60, answer.ExpiresIn);
        // Stored tokens are listed by the client's LegacyId 31, not by the ClientId string, and
        // exactly one is expected after one sign-in.
        var stored = Assert.Single(await Get<AppTokenService>().GetAppTokensByClientAsync(31));
        // The stored refresh token's payload is the returned refresh token, and its subject is the
        // account id 7 as text.
        Assert.Equal((answer.RefreshToken, AppTokenType.Refresh, "7", EntityStatus.Active), (stored.Payload, stored.TokenType, stored.Subject, stored.Status));
        // The expiry must fall within the last day before the configured span. For example, with
        // 30 days it must lie between 29 and 30 days from now.
        Assert.InRange(stored.ExpiresOnUtc, DateTime.UtcNow.AddDays(core.AppClientRefreshTokenExpiryInDays - 1), DateTime.UtcNow.AddDays(core.AppClientRefreshTokenExpiryInDays));
        // Look-ups: by legacy id, by client id and secret; a client with a secret is not found without it
        Assert.Equal("site-app", (await clients.GetAppClientAsync(31)).ClientId);
        Assert.Null(await clients.GetAppClientAsync("site-app"));
        // A wrong secret gives null, just as a missing secret does.
        Assert.Null(await clients.GetAppClientAsync("site-app", "wrong"));
    }

    [Fact]
    public async Task AppClientWithBadCredentialsIsRefused()
    {
        await Seed(new AppClient { LegacyId = 31, ClientId = "site-app", ClientSecret = "s3cret", AccountId = 7 });
        var clients = Get<AppClientService>();

        // A wrong secret, an unknown client id and a null secret each throw
        // UnauthorizedAccessException.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => clients.AuthenticateAppClientAsync("site-app", "wrong"));
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => clients.AuthenticateAppClientAsync("nobody", "s3cret"));
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => clients.AuthenticateAppClientAsync("site-app", null));
        // A refused sign-in stores no refresh token for the client.
        Assert.Empty(await Get<AppTokenService>().GetAppTokensByClientAsync(31));
    }

    [Fact]
    public async Task AppTokensAreCreatedAndListedByClient()
    {
        var tokens = Get<AppTokenService>();
        // No app client is seeded here; tokens are created and listed by the AppClientId number
        // alone.
        var first = await tokens.CreateAppTokenAsync(new AppToken { AppClientId = 31, Payload = "a", TokenType = AppTokenType.Refresh });
        await tokens.CreateAppTokenAsync(new AppToken { AppClientId = 32, Payload = "b" });
        await tokens.CreateAppTokenAsync(new AppToken { AppClientId = 31, Payload = "c", CreatedOnUtc = DateTime.UtcNow.AddMinutes(1) });

        // The service gives an Id and a CreatedOnUtc to a token that arrives without them.
        Assert.False(first.Id.IsEmpty);
        Assert.NotEqual(default, first.CreatedOnUtc);
        // Client 32's token is left out, and client 31's are expected as a then c.
        Assert.Equal(["a", "c"], (await tokens.GetAppTokensByClientAsync(31)).Select(t => t.Payload));
    }

    [Fact]
    public async Task KeycloakIssuesUserTokensAndCachesTheServiceToken()
    {
        var user = NewUser("ann");
        // CreateUserAsync returns the Keycloak user id. The owner merchant is only passed in and
        // is not seeded in MongoDB.
        var userId = await _keycloak.CreateUserAsync(user, Merchant(41, $"Owner {_run}"), Password, 0);

        var token = await _keycloak.GetAccessTokenAsync(user.Username, Password);

        // The sub claim of the issued token is the id that CreateUserAsync returned.
        Assert.Equal(userId, Payload(token.AccessToken).GetProperty("sub").GetString());
        Assert.NotNull(token.RefreshToken);
        // A wrong password surfaces as HttpRequestException, not as the
        // UnauthorizedAccessException used for merchant and role refusals.
        await Assert.ThrowsAsync<HttpRequestException>(() => _keycloak.GetAccessTokenAsync(user.Username, "wrong"));
        // The overload without arguments returns the service's own token, and two calls give the
        // same token, so the second comes from a cache.
        Assert.Equal((await _keycloak.GetAccessTokenAsync()).AccessToken, (await _keycloak.GetAccessTokenAsync()).AccessToken);
    }

    [Fact]
    public async Task KeycloakSignInForMerchantAndRolePassesOnlyGroupMembers()
    {
        var shop = Merchant(42, $"Shop {_run}");
        var member = NewUser("member");
        member.AssociatedContactFirstName = "Zoë~~~"; // "~~~" in the token's payload gives a '-' in its base64url text
        var stranger = NewUser("stranger");
        // Only the member is created with shop as an associated merchant; the stranger belongs
        // only to its own merchant.
        await _keycloak.CreateUserAsync(member, Merchant(43, $"Own {_run}"), Password, 0, shop);
        await _keycloak.CreateUserAsync(stranger, Merchant(44, $"Other {_run}"), Password, 0);

        // The member holds the customer role in the shop, so sign-in with that merchant and role
        // gives a token.
        Assert.NotEmpty((await _keycloak.GetAccessTokenAsync(member.Username, Password, shop, PlatformRole.Customer)).AccessToken);
        // The stranger is in no group of the shop, so it is refused.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => _keycloak.GetAccessTokenAsync(stranger.Username, Password, shop, PlatformRole.Customer));
        // The member is in the shop but lacks the owner role, so it is refused.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => _keycloak.GetAccessTokenAsync(member.Username, Password, shop, PlatformRole.Owner));
        // The test expects ArgumentNullException for SalesAdmin, which differs from the refusals
        // above.
        await Assert.ThrowsAsync<ArgumentNullException>(() => _keycloak.GetAccessTokenAsync(member.Username, Password, shop, PlatformRole.SalesAdmin));
    }

    [Fact]
    public async Task KeycloakRefreshesAUserToken()
    {
        var user = NewUser("ref");
        var userId = await _keycloak.CreateUserAsync(user, Merchant(45, $"Ref {_run}"), Password, 0);
        var token = await _keycloak.GetAccessTokenAsync(user.Username, Password);

        // The refresh token from the password sign-in is exchanged for a new access token for the
        // same user.
        var refreshed = await _keycloak.RefreshTokenAsync(token.RefreshToken!);

        Assert.Equal(userId, Payload(refreshed.AccessToken).GetProperty("sub").GetString());
        // A refused refresh throws UnauthorizedAccessException. Its Data["error"] holds the parsed
        // AuthTokenErrorResponse, whose Error is the OAuth code invalid_grant.
        var refused = await Assert.ThrowsAsync<UnauthorizedAccessException>(() => _keycloak.RefreshTokenAsync("not-a-token"));
        Assert.Equal("invalid_grant", ((AuthTokenErrorResponse)refused.Data["error"]!).Error);
    }

    [Fact]
    public async Task KeycloakCreatesUserWithMerchantGroupsAndRoleSubGroups()
    {
        // The apostrophe, comma and exclamation mark are there to show they are dropped, so
        // "Owner's Shop, {run}!" becomes group 46_owners_shop_{run}.
        var owner = Merchant(46, $"Owner's Shop, {_run}!");
        var shop = Merchant(47, $"Shop {_run}");
        // Using the first predefined platform account id makes this the platform's own merchant,
        // whose group name has no LegacyId prefix.
        var platform = Merchant(OeCore.Presets.Platform.PredefinedPlatformAccountIds[0], $"TorroZo {_run}");
        var first = NewUser("first");
        var second = NewUser("second");

        var errors = new ErrorLog();
        // The provider is added before the users are created, so errors logged while the role
        // groups are made are captured.
        Get<ILoggerFactory>().AddProvider(errors);
        // The first user belongs to owner, is associated with shop, and is given SalesAdmin on top
        // of the default role.
        var firstId = await _keycloak.CreateUserAsync(first, owner, Password, 0, shop, [PlatformRole.SalesAdmin]);
        // The second user belongs to the platform and is associated with the same shop, after the
        // first user.
        var secondId = await _keycloak.CreateUserAsync(second, platform, Password, 0, shop);

        // Merchant group {LegacyId}_{name in lower case, punctuation dropped, spaces as _}; the platform's own: the name only
        Assert.NotEmpty(await _keycloak.GetGroupIdAsync($"46_owners_shop_{_run}"));
        // The second argument names a sub-group searched under the named top-level group.
        Assert.NotEmpty(await _keycloak.GetGroupIdAsync($"torrozo_{_run}", $"{platform.Id}_owner"));
        // A role sub-group {Id}_{realm role} per role; a new associated merchant's first user also gets administrator
        Assert.NotEmpty(await _keycloak.GetGroupIdAsync($"47_shop_{_run}", $"{shop.Id}_support"));
        // Both lists are sorted, so membership is compared as a set. The first user gets owner in
        // its own merchant, and administrator, customer and sales_admin in the shop, because it is
        // the shop's first user.
        Assert.Equal(new[] { $"{owner.Id}_owner", $"{shop.Id}_administrator", $"{shop.Id}_customer", $"{shop.Id}_sales_admin" }.Order(),
            (await _keycloak.GetUserGroupsAsync(firstId)).Order());
        // The shop already has a user, so the second user gets only customer there, with no
        // administrator.
        Assert.Equal(new[] { $"{platform.Id}_owner", $"{shop.Id}_customer" }.Order(), (await _keycloak.GetUserGroupsAsync(secondId)).Order());
        Assert.DoesNotContain(errors.Messages, m => m.Contains($"{shop.Id}_")); // each role group made once, none refused as a copy
        // Creating the same user again throws InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _keycloak.CreateUserAsync(first, owner, Password, 0));
        // A user with only a Username is rejected with ArgumentException before any group is made.
        await Assert.ThrowsAsync<ArgumentException>(() => _keycloak.CreateUserAsync(new User { Username = "x" }, owner, Password, 0));
    }

    [Fact]
    public async Task KeycloakFindsUpdatesAndDeletesUsers()
    {
        var user = NewUser("upd");
        var userId = await _keycloak.CreateUserAsync(user, Merchant(48, $"Upd {_run}"), Password, 0);

        // GetUserIdAsync finds the Keycloak id by username.
        Assert.Equal(userId, await _keycloak.GetUserIdAsync(user.Username));
        // Email, first name and last name are changed, and the change is checked through the
        // claims of a newly issued token.
        Assert.True(await _keycloak.UpdateUserAsync(userId, $"new-{_run}@shop.test", "Ann", "Lee"));
        var claims = Payload((await _keycloak.GetAccessTokenAsync(user.Username, Password)).AccessToken);
        Assert.Equal(($"new-{_run}@shop.test", "Ann", "Lee"),
            (claims.GetProperty("email").GetString(), claims.GetProperty("given_name").GetString(), claims.GetProperty("family_name").GetString()));
        Assert.True(await _keycloak.DeleteUserAsync(userId));
        // After deletion the lookup returns an empty string, not null.
        Assert.Equal(string.Empty, await _keycloak.GetUserIdAsync(user.Username));
        // Deleting an id that is gone returns false instead of throwing.
        Assert.False(await _keycloak.DeleteUserAsync(userId));
    }

    [Fact]
    public async Task KeycloakResetPasswordSignsInWithTheNewPassword()
    {
        var user = NewUser("pwd");
        var userId = await _keycloak.CreateUserAsync(user, Merchant(49, $"Pwd {_run}"), Password, 0);

        // The reset returns true, and from then on only the new password signs in.
        Assert.True(await _keycloak.ResetUserPasswordAsync(userId, "Secret-2"));

        Assert.NotEmpty((await _keycloak.GetAccessTokenAsync(user.Username, "Secret-2")).AccessToken);
        await Assert.ThrowsAsync<HttpRequestException>(() => _keycloak.GetAccessTokenAsync(user.Username, Password));
    }

    [Fact]
    public async Task KeycloakManagesGroupsAndMembership()
    {
        var userId = await _keycloak.CreateUserAsync(NewUser("grp"), Merchant(50, $"Grp {_run}"), Password, 0);
        var top = $"top-{_run}";

        // CreateGroupAsync takes a name, a parent id and the top-level group name used to find
        // that parent. The child needs no run tag because it sits under the tagged top group.
        var topId = await _keycloak.CreateGroupAsync(top);
        var childId = await _keycloak.CreateGroupAsync("child", topId, top);
        var grandchildId = await _keycloak.CreateGroupAsync($"grandchild-{_run}", childId, top); // found through the child

        Assert.Equal(topId, await _keycloak.GetGroupIdAsync(top));
        Assert.NotEmpty(childId);
        Assert.Equal(grandchildId, await _keycloak.GetGroupIdAsync(top, $"grandchild-{_run}"));
        // A duplicate top-level name returns an empty id instead of throwing.
        Assert.Equal(string.Empty, await _keycloak.CreateGroupAsync(top)); // names are unique
        // A parent id given without its top-level group name throws InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _keycloak.CreateGroupAsync("orphan", topId));
        Assert.True(await _keycloak.UpdateGroupAsync(childId, "renamed"));
        // After the rename, the same child id is found under the new name.
        Assert.Equal(childId, await _keycloak.GetGroupIdAsync(top, "renamed"));
        Assert.True(await _keycloak.AssignUserToGroupAsync(userId, grandchildId));
        // Group names are matched ignoring case here.
        Assert.True(await _keycloak.IsUserInGroupAsync(userId, $"GRANDCHILD-{_run}"));
        Assert.Contains($"grandchild-{_run}", await _keycloak.GetUserGroupsAsync(userId));
        // Deleting the top group takes its sub-groups with it, so the user's membership of the
        // grandchild is gone as well.
        Assert.True(await _keycloak.DeleteGroupAsync(top));
        Assert.Equal(string.Empty, await _keycloak.GetGroupIdAsync(top));
        Assert.False(await _keycloak.IsUserInGroupAsync(userId, $"grandchild-{_run}"));
    }

    [Fact]
    public async Task KeycloakAssignsListsAndRemovesRealmRoles()
    {
        var userId = await _keycloak.CreateUserAsync(NewUser("role"), Merchant(51, $"Role {_run}"), Password, 0);
        // ToRealmRoleName turns Owner and Customer into owner and customer, as the asserts below
        // show.
        var roles = new[] { PlatformRole.Owner.ToRealmRoleName(), PlatformRole.Customer.ToRealmRoleName() };

        // Both roles are assigned in one call, and the listing is compared sorted.
        Assert.True(await _keycloak.AssignUserToRealmRolesAsync(userId, roles));
        Assert.Equal(roles.Order(), (await _keycloak.GetUserRealmRolesAsync(userId)).Order());
        Assert.True(await _keycloak.RemoveUserFromRealmRoleAsync(userId, "owner"));
        Assert.Equal(["customer"], await _keycloak.GetUserRealmRolesAsync(userId));
        // An empty role list returns false.
        Assert.False(await _keycloak.AssignUserToRealmRolesAsync(userId, []));
        Assert.False(await _keycloak.AssignUserToRealmRolesAsync(userId, ["customer", "no_such_role"])); // the realm has no such role
        // Removing a role the realm lacks returns false.
        Assert.False(await _keycloak.RemoveUserFromRealmRoleAsync(userId, "no_such_role"));
    }

    [Fact]
    public void ConsumerUsernameSchemeGoesBothWays()
    {
        // The username is oe+{merchant id}+{email in lower case}; the plus sign inside the email
        // is kept.
        var username = _keycloak.GenerateKeycloakTorroZoConsumerId("Anna+news@Shop.test", 7);

        Assert.Equal("oe+7+anna+news@shop.test", username);
        // Parsing splits the name back into merchant id 7, the lower-cased email and the full
        // username.
        Assert.True(_keycloak.IsTorroZoKeycloakSegmentedCustomer(username, out var customer));
        Assert.Equal((7L, "anna+news@shop.test", username), (customer.MerchantId, customer.Email, customer.CustomerUsername));
        // Parsing gives false for a plain email, a non-numeric merchant part, and a name without
        // an @ after the merchant id.
        Assert.False(_keycloak.IsTorroZoKeycloakSegmentedCustomer("anna@shop.test", out _));
        Assert.False(_keycloak.IsTorroZoKeycloakSegmentedCustomer("oe+shop+anna@shop.test", out _));
        Assert.False(_keycloak.IsTorroZoKeycloakSegmentedCustomer("oe+7+anna", out _));
    }

    [Fact]
    public async Task MerchantAccountDataSyncStrategyRunsOnAMerchantAccount()
    {
        var account = Merchant(7, "Shop One");
        await Seed(account);
        var strategy = Get<MerchantAccountDataSyncStrategy>();

        // The strategy is run by the account's MongoDB id as text, once normally and once with
        // forceRefresh, and then with an id that has no account.
        var result = await strategy.ExecuteAsync(account.Id.ToString());
        var forced = await strategy.ExecuteAsync(account.Id.ToString(), forceRefresh: true);
        var missing = await strategy.ExecuteAsync(DbObjectId.NewId().ToString());

        // The account is unchanged, so the run succeeds with no changes, and the forced run also
        // succeeds.
        Assert.True(result.Success && !result.HasChanges && forced.Success);
        Assert.False(missing.EntityFound);
        // The strategy must also be registered as an IDataSyncStrategy whose CollectionName is
        // merchantAccounts.
        Assert.Contains(_app.Services.GetServices<TorroZo.Services.DataSync.Core.IDataSyncStrategy>(), s => s.CollectionName == "merchantAccounts");
    }
}
