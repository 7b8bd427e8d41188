/*
 * Wraps the identity server's OpenID Connect token endpoint and admin REST API for this platform.
 * GetAccessTokenAsync is the hub: with no credentials it returns a cached client-credentials
 * token, refreshing it when it nears expiry, and every admin method calls it first to get the
 * bearer token for its request. User provisioning chains several of these calls: create the user,
 * look the new id up by username, ensure the merchant's group tree exists, then add the user to
 * role child groups. Group ids are never taken from create responses but found again by name
 * through GetGroupIdAsync.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using Microsoft.Extensions.Caching.Memory;
using TorroZo.Common;
using TorroZo.Common.Accounts;
using TorroZo.Common.Platform;
using TorroZo.Common.Security;
using TorroZo.Services.Accounts;
using TorroZo.Services.Sales;

namespace TorroZo.Services.Platform;

/// <summary>
/// The settings supply the authority base URL, realm, client id, client secret and scopes from
/// which every URL and form in the class is built. All admin calls share the injected HttpClient
/// except token refresh.
/// </summary>
public class KeycloakService(
    IMemoryCache cache,
    HttpClient httpClient,
    MerchantService merchantService,
    SalesChannelService salesChannelService,
    KeycloakSettings settings) : IOEliteService, IDisableAssemblyLoad
{
    /// <summary>
    /// Holds only the service's own client-credentials token, under the key
    /// "keycloak_access_token". Tokens obtained with a username and password are never written
    /// here.
    /// </summary>
    private IMemoryCache _memoryCache = cache;
    private HttpClient _httpClient = httpClient;
    private KeycloakSettings _settings = settings;

    public async Task<AuthTokenResponse> GetAccessTokenAsync(string? username = null,
        string? password = null, MerchantAccount? operatingMerchantAccount = null
        , PlatformRole? operatingPlatformRole = null)
    {
        // A missing key leaves token null, which falls through to requesting a fresh
        // client-credentials token below.
        _memoryCache.TryGetValue("keycloak_access_token", out AuthTokenResponse? token);
        if (token is not null)
        {
            if (token.CreatedOnUtc.AddSeconds(token.ExpiresIn) >= DateTime.UtcNow)
            {
                // Refreshes only inside the last five minutes of the token's life, for example a
                // token created at 10:00 with ExpiresIn 3600 is refreshed by calls made from 10:55
                // to 11:00. A token already past expiry skips this block, and because the early
                // return below requires a non-null token, such a token is still returned to
                // credential-less callers.
                if (token.CreatedOnUtc.AddSeconds(token.ExpiresIn) <= DateTime.UtcNow.AddMinutes(5))
                {
                    try
                    {
                        // RefreshTokenAsync throws on a non-success response, so any failure here
                        // lands in the empty catch and the current cached token is kept.
                        var refreshToken = await RefreshTokenAsync(token.RefreshToken!);
                        // The refreshed token replaces the cached one with the same ExpiresIn
                        // minus 30 seconds lifetime used for new tokens.
                        _memoryCache.Set("keycloak_access_token", refreshToken,
                            new MemoryCacheEntryOptions().SetAbsoluteExpiration(
                                TimeSpan.FromSeconds(refreshToken.ExpiresIn - 30)));
                        token = refreshToken;
                    }
                    catch
                    {
                        //fail silence, will catch next time if outdated
                    }
                }
            }
        }

        // The cached token is returned only when both username and password are absent; supplying
        // either one always forces a new request to the token endpoint.
        if (username.IsNullOrEmpty() && password.IsNullOrEmpty() && token is not null)
            return token;

        // Both grants go to the realm's standard openid-connect token endpoint.
        var request = new HttpRequestMessage(HttpMethod.Post,
            $"{_settings.Authority}/realms/{_settings.Realm}/protocol/openid-connect/token");

        // A username selects the resource-owner password grant, so the token returned belongs to
        // that user rather than to the service client.
        if (username.IsNotNullOrEmpty())
        {
            request.Content = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                { "grant_type", "password" },
                { "client_id", _settings.ClientId! },
                { "client_secret", _settings.ClientSecret! },
                { "username", username! },
                { "password", password! },
                { "scope", _settings.Scopes! }
            });
        }
        else
        {
            // Without a username the client-credentials grant is used, even if a password was
            // passed; that token is then not cached, because the caching check below also requires
            // an empty password.
            request.Content = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                { "grant_type", "client_credentials" },
                { "client_id", _settings.ClientId! },
                { "client_secret", _settings.ClientSecret! },
                { "scope", _settings.Scopes! }
            });
        }

        var response = await _httpClient.SendAsync(request);
        var responseContent = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            // The raw response body becomes the exception message, so the server's error JSON
            // reaches the caller unparsed.
            throw new HttpRequestException(responseContent);
        }

        var tokenResponse = responseContent.JsonDeserialize<AuthTokenResponse>();
        if (tokenResponse is null) throw new InvalidOperationException("Invalid token request");
        // The cache entry expires 30 seconds before the token does, e.g. ExpiresIn 300 gives 270
        // seconds. ExpiresIn must be above 30, since the cache options reject a relative
        // expiration that is zero or negative.
        var cacheOptions = new MemoryCacheEntryOptions().SetAbsoluteExpiration(
            TimeSpan.FromSeconds(tokenResponse.ExpiresIn - 30));

        // The merchant membership check runs only for a user login against a merchant whose
        // LegacyId is positive; service tokens and merchants without a LegacyId skip it.
        if (operatingMerchantAccount?.LegacyId > 0 && username.IsNotNullOrEmpty())
        {
            // Only Customer and Owner are accepted; any other role, including null, raises
            // ArgumentNullException before the group lookup.
            if (operatingPlatformRole is not PlatformRole.Customer && operatingPlatformRole is not PlatformRole.Owner)
                throw new ArgumentNullException(nameof(operatingPlatformRole));
            // Built from the merchant's Id rather than its LegacyId, matching the child group
            // names made in CreateGroupsForMerchantAsync, e.g. Id 7 and Owner give "7_" followed
            // by Owner's realm role name.
            var merchantGroupName =
                $"{operatingMerchantAccount.Id}_{operatingPlatformRole.Value.ToRealmRoleName()}";
            // The user's id is read from the sub claim of the token just issued, so no extra admin
            // lookup by username is needed.
            var getUserIdFromToken = GetUserIdFromAccessToken(tokenResponse.AccessToken!);
            // The membership query itself runs with the cached service token, since
            // IsUserInGroupAsync calls GetAccessTokenAsync without credentials; a failed query
            // counts as not a member.
            if (!await IsUserInGroupAsync(getUserIdFromToken!, merchantGroupName))
            {
                throw new UnauthorizedAccessException("User not member of the merchant");
            }
        }

        if (username.IsNullOrEmpty() && password.IsNullOrEmpty())
        {
            _memoryCache.Set("keycloak_access_token", tokenResponse, cacheOptions);
        }

        return tokenResponse;
    }

    /// <summary>
    /// Exchanges a refresh token for a new token pair with the refresh_token grant and the client's
    /// id and secret.
    /// </summary>
    public async Task<AuthTokenResponse> RefreshTokenAsync(string refreshToken)
    {
        // This call uses its own HttpClient, disposed when the method ends, instead of the
        // injected one.
        using var httpClient = new HttpClient();

        var content = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            { "grant_type", "refresh_token" },
            { "client_id", _settings.ClientId! },
            { "client_secret", _settings.ClientSecret! },
            { "refresh_token", refreshToken }
        });

        var response = await httpClient.PostAsync(
            $"{_settings.Authority}/realms/{_settings.Realm}/protocol/openid-connect/token",
            content);

        var responseContent = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            // The parsed error body is attached under Data["error"] so callers can inspect the
            // server's error fields without reparsing the message.
            var errorResponse = responseContent.JsonDeserialize<AuthTokenErrorResponse>();
            var exception = new UnauthorizedAccessException("Token refresh failed: " + responseContent);
            exception.Data.Add("error", errorResponse);
            throw exception;
        }

        var tokenResponse = responseContent.JsonDeserialize<AuthTokenResponse>();

        if (tokenResponse is not null)
            return tokenResponse;

        throw new InvalidOperationException("Invalid token request");
    }

    /// <summary>
    /// Returns the server-side user id for an exact username match, or an empty string when the
    /// request fails or no user matches.
    /// </summary>
    public async Task<string> GetUserIdAsync(string username)
    {
        var adminToken = await GetAccessTokenAsync();
        var request = new HttpRequestMessage(HttpMethod.Get,
            $"{_settings.Authority}/admin/realms/{_settings.Realm}/users?username={Uri.EscapeDataString(username)}&exact=true");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", adminToken.AccessToken);

        var response = await _httpClient.SendAsync(request);
        if (!response.IsSuccessStatusCode) return string.Empty;

        var content = await response.Content.ReadAsStringAsync();

        var users = JsonSerializer.Deserialize<List<JsonElement>>(content);
        if (users?.Count > 0)
        {
            // Count is already known to be above zero, so FirstOrDefault yields the first real
            // element; a user object without an "id" property would throw from GetProperty.
            return users?.FirstOrDefault().GetProperty("id").GetString() ?? string.Empty;
        }

        return string.Empty;
    }

    /// <summary>
    /// Creates the identity user and wires group membership in two stages: Owner role group of the
    /// owner merchant, then role groups of an optional associated merchant. Throws on invalid
    /// input, on failed creation or when the new user cannot be found again; later group failures
    /// only skip or log.
    /// </summary>
    public async Task<string> CreateUserAsync(User user, MerchantAccount ownerMerchant, string password,
        long associatedOwnerMerchantSalesChannelId, MerchantAccount? associatedMerchant = null,
        PlatformRole[]? associatedMerchantRoles = null)
    {
        if (user.LegacyId <= 0)
            throw new ArgumentException("invalid user", nameof(user));

        if (ownerMerchant.LegacyId <= 0)
            throw new ArgumentException("invalid owner merchant", nameof(ownerMerchant));

        if (password.IsNullOrEmpty())
            throw new ArgumentException("invalid user password");

        // A zero or negative sales channel id falls back to the owner merchant's
        // DefaultSalesChannelId.
        if (associatedOwnerMerchantSalesChannelId <= 0)
            associatedOwnerMerchantSalesChannelId = ownerMerchant.DefaultSalesChannelId;

        associatedMerchantRoles ??= [];
        // Lowercased for the follow-up lookup, while CreateKeycloakUserAsync sends the username as
        // given.
        var username = user.Username.ToLower();

        if (!await CreateKeycloakUserAsync(user, password))
            throw new InvalidOperationException("Creating User Identity failed");

        // User creation returns only success or failure, so the new id has to be fetched by
        // username afterwards.
        var createdUserId = await GetUserIdAsync(username);

        if (createdUserId.IsNullOrEmpty())
            throw new InvalidOperationException("Getting user after user creation failed for (" + username + ")");

        var isNewMerchantGroup = false;
        if (ownerMerchant.LegacyId > 0)
        {
            // The top-level merchant group is found by its generated name; if absent, the whole
            // tree of role child groups is created first.
            var ownerMerchantGroupName = GenerateKeycloakMerchantGroupName(ownerMerchant);
            var keycloakMerchantGroup =
                await GetGroupIdAsync(ownerMerchantGroupName);

            if (keycloakMerchantGroup.IsNullOrEmpty())
            {
                keycloakMerchantGroup = await CreateGroupsForMerchantAsync(ownerMerchant);
            }

            if (keycloakMerchantGroup.IsNotNullOrEmpty())
            {
                var merchantOwnerRoleGroupName =
                    $"{ownerMerchant.Id}_{PlatformRole.Owner.ToRealmRoleName()}";
                // The Owner role group is searched as a descendant of the merchant group, so an
                // identically named group elsewhere is not picked up.
                var merchantOwnerRoleGroup =
                    await GetGroupIdAsync(ownerMerchantGroupName, merchantOwnerRoleGroupName);

                if (merchantOwnerRoleGroup.IsNotNullOrEmpty())
                {
                    await AssignUserToGroupAsync(createdUserId, merchantOwnerRoleGroup);
                }
            }
        }

        // Without an associated merchant whose LegacyId is positive, the user ends up only in the
        // owner merchant's Owner group.
        if (!(associatedMerchant?.LegacyId > 0))
            return createdUserId;


        var associatedMerchantGroupName = GenerateKeycloakMerchantGroupName(associatedMerchant!);
        var associatedMerchantGroupId =
            await GetGroupIdAsync(associatedMerchantGroupName);

        if (associatedMerchantGroupId.IsNullOrEmpty())
        {
            associatedMerchantGroupId = await CreateGroupsForMerchantAsync(associatedMerchant!);
            // Marks the merchant group as created by this call, which later grants the user the
            // Administrator role group as well.
            if (associatedMerchantGroupId.IsNotNullOrEmpty())
                isNewMerchantGroup = true;
        }


        if (associatedMerchantGroupId.IsNotNullOrEmpty())
        {
            // Customer is always added, and Administrator only when the group tree was just
            // created. For example, roles [Owner] on an existing merchant give Owner and Customer;
            // on a newly created merchant they give Owner, Customer and Administrator.
            var roleList = associatedMerchantRoles!.ToList();

            if (!roleList.Contains(PlatformRole.Customer))
            {
                roleList.Add(PlatformRole.Customer);
            }

            if (isNewMerchantGroup && !roleList.Contains(PlatformRole.Administrator))
            {
                roleList.Add(PlatformRole.Administrator);
            }

            foreach (var role in roleList)
            {
                var roleGroupName = $"{associatedMerchant!.Id}_{role.ToRealmRoleName()}";
                var roleGroupId =
                    await GetGroupIdAsync(associatedMerchantGroupName, roleGroupName);
                // A role group that cannot be found is skipped silently, while a failed assignment
                // is logged and the loop continues with the next role.
                if (roleGroupId.IsNotNullOrEmpty() &&
                    !await AssignUserToGroupAsync(createdUserId, roleGroupId))
                {
                    OeCore.LogError("Failed to assign user " + createdUserId + " to role group: " + roleGroupName);
                }
            }
        }

        return createdUserId;
    }

    /// <summary>
    /// Creates the merchant's top-level group and one child group per PlatformRole value, named
    /// "{Id}_{role realm name}". Child failures are logged but do not change the result, which is
    /// the top-level group id or an empty string when it could not be created or found.
    /// </summary>
    private async Task<string> CreateGroupsForMerchantAsync(MerchantAccount merchant)
    {
        var merchantOrganizationGroupName = GenerateKeycloakMerchantGroupName(merchant);

        var merchantOrganizationGroupId =
            await CreateGroupAsync(merchantOrganizationGroupName);
        if (merchantOrganizationGroupId.IsNullOrEmpty())
        {
            OeCore.LogError("New Keycloak Organization creation for \"" + merchantOrganizationGroupName +
                            "\" attempted, however failed to retrieve organization id");
        }
        else
        {
            var roles = Enum.GetValues(typeof(PlatformRole)).Cast<PlatformRole>().Distinct(); // each value once (aliases share values)
            foreach (PlatformRole role in roles)
            {
                var groupName = $"{merchant.Id}_{role.ToRealmRoleName()}";

                var groupCreationResult =
                    await CreateGroupAsync(groupName, merchantOrganizationGroupId, merchantOrganizationGroupName);
                if (groupCreationResult.IsNullOrEmpty())
                {
                    OeCore.LogError($"New Keycloak Group creation [{groupName}] for \"" + merchantOrganizationGroupName +
                                    "\" returned failure");
                }
            }
        }

        return merchantOrganizationGroupId;
    }

    /// <summary>
    /// Builds the top-level group name from the merchant id and a normalised name. For id 42 and
    /// "Joe's  Café Shop": lowercase, then stripping everything but a-z, digits and whitespace
    /// gives "joes  caf shop", and collapsing whitespace gives "42_joes_caf_shop". A blank name
    /// becomes "unspecified"; a name of only punctuation leaves "42_".
    /// </summary>
    private string GenerateKeycloakMerchantGroupName(long merchantId, string merchantName)
    {
        if (string.IsNullOrWhiteSpace(merchantName))
            merchantName = "unspecified";

        merchantName = merchantName.ToLowerInvariant();

        // Remove all punctuation (we only allow alphanumeric and spaces)
        merchantName = System.Text.RegularExpressions.Regex.Replace(
            merchantName, @"[^a-z0-9\s]", "");

        // Replace spaces with underscores and trim
        merchantName = System.Text.RegularExpressions.Regex.Replace(
            merchantName.Trim(), @"\s+", "_");

        // Ids in the predefined platform account list get the bare normalised name with no id
        // prefix.
        if (OeCore.Presets.Platform.PredefinedPlatformAccountIds.Contains(merchantId))
            return merchantName;

        return $"{merchantId}_{merchantName}";
    }

    private string GenerateKeycloakMerchantGroupName(MerchantAccount merchant) =>
        GenerateKeycloakMerchantGroupName(merchant.LegacyId, merchant.Name);

    /// <summary>
    /// Posts a new enabled user with a permanent password and stores user.Id as the "oe-user-id"
    /// attribute. Missing first or last names are replaced by the literal placeholders shown, and
    /// only the status code is returned.
    /// </summary>
    private async Task<bool> CreateKeycloakUserAsync(User user, string password)
    {
        var adminToken = await GetAccessTokenAsync();

        var newUser = new
        {
            username = user.Username,
            user.Email,
            emailVerified = user.EmailConfirmed,
            firstName = user.AssociatedContactFirstName ?? "firstName",
            lastName = user.AssociatedContactLastName ?? "lastName",
            enabled = true,
            credentials = new[]
            {
                new { type = "password", value = password, temporary = false }
            },
            attributes = new Dictionary<string, object>()
            {
                { "oe-user-id", user.Id.ToString() }
            }
        };

        var request = new HttpRequestMessage(HttpMethod.Post,
            $"{_settings.Authority}/admin/realms/{_settings.Realm}/users")
        {
            Content = new StringContent(JsonSerializer.Serialize(newUser), System.Text.Encoding.UTF8,
                "application/json")
        };

        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", adminToken.AccessToken);

        var response = await _httpClient.SendAsync(request);


        return response.IsSuccessStatusCode;
    }

    /// <summary>
    /// Creates a group at the top level or, when parentGroupId is given, as a child of that group.
    /// The response body is not read; the new id is found again by name, which is why a child needs
    /// parentGroupName for the lookup. Returns an empty string on failure.
    /// </summary>
    public async Task<string> CreateGroupAsync(string groupName, string? parentGroupId = null,
        string? parentGroupName = null)
    {
        var adminToken = await GetAccessTokenAsync();
        var content = new
        {
            name = groupName
        };
        if (parentGroupId.IsNotNullOrEmpty() && parentGroupName.IsNullOrEmpty())
        {
            throw new InvalidOperationException("parentGroupName required when parentGroupId is specified");
        }
        
        var url = string.IsNullOrEmpty(parentGroupId)
            ? $"{_settings.Authority}/admin/realms/{_settings.Realm}/groups"
            : $"{_settings.Authority}/admin/realms/{_settings.Realm}/groups/{parentGroupId}/children";
        var request = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent(JsonSerializer.Serialize(content), System.Text.Encoding.UTF8,
                "application/json")
        };

        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", adminToken.AccessToken);

        var response = await _httpClient.SendAsync(request);

        if (response.IsSuccessStatusCode)
        {
            if (parentGroupName.IsNotNullOrEmpty())
            {
                return await GetGroupIdAsync(parentGroupName!, groupName) ?? string.Empty;
            }
            return await GetGroupIdAsync(groupName);
        }

        return string.Empty;
    }

    /// <summary>
    /// Finds a top-level group by exact, case-sensitive name and returns its id, or, when
    /// childGroupName is given, the id of the first descendant with that name found depth-first
    /// under it. Every miss or failed request yields an empty string, never null.
    /// </summary>
    public async Task<string> GetGroupIdAsync(string groupName,
        string? childGroupName = null)
    {
        var token = await GetAccessTokenAsync();

        // Fetch the top-level groups
        var fetchedGroups = await FetchGroupsAsync(
            $"{_settings.Authority}/admin/realms/{_settings.Realm}/groups",
            token.AccessToken!);
        if (fetchedGroups == null) return string.Empty;

        // Find group by name
        var group = fetchedGroups.Find(g => g["name"]?.ToString() == groupName);
        if (group == null) return string.Empty;

        // If no child group is specified, return parent group ID
        if (string.IsNullOrEmpty(childGroupName))
            return group["id"]?.ToString() ?? string.Empty;

        // If a child group is specified, search for it recursively
        var parentGroupId = group["id"]?.ToString();
        if (string.IsNullOrEmpty(parentGroupId)) return string.Empty;

        var subGroups = await FetchGroupsAsync(
            $"{_settings.Authority}/admin/realms/{_settings.Realm}/groups/{parentGroupId}/children",
            token.AccessToken!);
        if (subGroups == null) return string.Empty;

        // Search for the child group recursively
        return await FindGroupIdRecursiveAsync(subGroups, childGroupName, token.AccessToken!) ?? string.Empty;
    }

    /// <summary>
    /// Deletes a top-level group found by name; the group must be top-level because GetGroupIdAsync
    /// is called without a child name.
    /// </summary>
    public async Task<bool> DeleteGroupAsync(string groupName)
    {
        var token = await GetAccessTokenAsync();
        var groupId = await GetGroupIdAsync(groupName);
        var request = new HttpRequestMessage(HttpMethod.Delete,
            $"{_settings.Authority}/admin/realms/{_settings.Realm}/groups/{groupId}");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token.AccessToken);

        var response = await _httpClient.SendAsync(request);
        return response.IsSuccessStatusCode;
    }

    /// <summary>
    /// Renames a group by id; the PUT body carries only the new name.
    /// </summary>
    public async Task<bool> UpdateGroupAsync(string groupId, string newGroupName)
    {
        var token = await GetAccessTokenAsync();
        var content = new { name = newGroupName };
        var request = new HttpRequestMessage(HttpMethod.Put,
            $"{_settings.Authority}/admin/realms/{_settings.Realm}/groups/{groupId}")
        {
            Content = new StringContent(JsonSerializer.Serialize(content), System.Text.Encoding.UTF8,
                "application/json")
        };

        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token.AccessToken);

        var response = await _httpClient.SendAsync(request);
        return response.IsSuccessStatusCode;
    }

    /// <summary>
    /// The PUT carries no body; the user and group ids in the path are the whole request. Returns
    /// true only for a success status.
    /// </summary>
    public async Task<bool> AssignUserToGroupAsync(string userId, string groupId)
    {
        var adminToken = await GetAccessTokenAsync();
        var request = new HttpRequestMessage(HttpMethod.Put,
            $"{_settings.Authority}/admin/realms/{_settings.Realm}/users/{userId}/groups/{groupId}");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", adminToken.AccessToken);

        var response = await _httpClient.SendAsync(request);
        return response.IsSuccessStatusCode;
    }

    /// <summary>
    /// Returns the names of the user's groups, or an empty list when the request fails or the body
    /// deserialises to null.
    /// </summary>
    public async Task<List<string>> GetUserGroupsAsync(string userId)
    {
        var adminToken = await GetAccessTokenAsync();

        var request = new HttpRequestMessage(HttpMethod.Get,
            $"{_settings.Authority}/admin/realms/{_settings.Realm}/users/{userId}/groups");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", adminToken.AccessToken);

        var response = await _httpClient.SendAsync(request);
        if (!response.IsSuccessStatusCode)
            return [];

        var responseContent = await response.Content.ReadAsStringAsync();

        // Deserialize the JSON response into a list of dictionaries.
        var groups = JsonSerializer.Deserialize<List<Dictionary<string, object>>>(responseContent);

        // Extract each group's name.
        return groups?.Select(g => g["name"].ToString() ?? string.Empty).ToList() ?? [];
    }

    /// <summary>
    /// Unlike GetGroupIdAsync, names are compared ignoring case, and entries without a non-null
    /// "name" are skipped. A failed request or null body counts as not a member.
    /// </summary>
    public async Task<bool> IsUserInGroupAsync(string userId, string groupName)
    {
        var adminToken = await GetAccessTokenAsync();

        var request = new HttpRequestMessage(HttpMethod.Get,
            $"{_settings.Authority}/admin/realms/{_settings.Realm}/users/{userId}/groups");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", adminToken.AccessToken);

        var response = await _httpClient.SendAsync(request);
        if (!response.IsSuccessStatusCode)
            return false;

        var responseContent = await response.Content.ReadAsStringAsync();
        // Deserialize the JSON response into a list of dictionaries
        // so we can check if any group's "name" equals the specified groupName.
        var groups = JsonSerializer.Deserialize<List<Dictionary<string, object>>>(responseContent);
        if (groups == null)
            return false;


        return groups.Any(g => g.TryGetValue("name", out var name) &&
                               name != null && name.ToString()?.Equals(groupName,
                                   StringComparison.OrdinalIgnoreCase) == true);
    }

    /// <summary>
    /// Each role name is resolved to its full representation first; the first failed lookup returns
    /// false before anything is assigned, so either every role goes in one POST or none does.
    /// </summary>
    public async Task<bool> AssignUserToRealmRolesAsync(string userId, IEnumerable<string> roleNames)
    {
        var token = await GetAccessTokenAsync();

        // 1. Get the available realm roles as full Dictionary<string, object> objects.
        var roleList = new List<Dictionary<string, object>>();
        foreach (var roleName in roleNames)
        {
            var roleRequest = new HttpRequestMessage(HttpMethod.Get,
                $"{_settings.Authority}/admin/realms/{_settings.Realm}/roles/{roleName}");
            roleRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token.AccessToken);
            var roleResponse = await _httpClient.SendAsync(roleRequest);

            if (!roleResponse.IsSuccessStatusCode)
                return false;

            var roleContent = await roleResponse.Content.ReadAsStringAsync();
            var role = JsonSerializer.Deserialize<Dictionary<string, object>>(roleContent);

            if (role is null)
                return false;

            roleList.Add(role);
        }


        // An empty roleNames sequence never reaches the assignment request and returns false.
        if (!roleList.Any())
            return false;

        // 3. Prepare the request payload.
        var roleAssignmentRequest = new HttpRequestMessage(HttpMethod.Post,
            $"{_settings.Authority}/admin/realms/{_settings.Realm}/users/{userId}/role-mappings/realm")
        {
            Content = new StringContent(JsonSerializer.Serialize(roleList), System.Text.Encoding.UTF8,
                "application/json")
        };
        roleAssignmentRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token.AccessToken);

        // 4. Execute the assignment
        var roleAssignmentResponse = await _httpClient.SendAsync(roleAssignmentRequest);
        return roleAssignmentResponse.IsSuccessStatusCode;
    }

    /// <summary>
    /// Resolves one realm role and removes it from the user through a DELETE whose JSON body is a
    /// one-element role array.
    /// </summary>
    public async Task<bool> RemoveUserFromRealmRoleAsync(string userId, string roleName)
    {
        var adminToken = await GetAccessTokenAsync();

        // Get the available realm roles
        var roleRequest = new HttpRequestMessage(HttpMethod.Get,
            $"{_settings.Authority}/admin/realms/{_settings.Realm}/roles/{roleName}");
        roleRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", adminToken.AccessToken);

        var roleResponse = await _httpClient.SendAsync(roleRequest);
        if (!roleResponse.IsSuccessStatusCode)
            return false;

        var roleContent = await roleResponse.Content.ReadAsStringAsync();
        var role = JsonSerializer.Deserialize<Dictionary<string, object>>(roleContent);
        if (role == null)
            return false;

        var roleList = new List<Dictionary<string, object>>
        {
            role
        }.ToArray();

        var roleRemovalRequest =
            new HttpRequestMessage(HttpMethod.Delete,
                $"{_settings.Authority}/admin/realms/{_settings.Realm}/users/{userId}/role-mappings/realm")
            {
                Content = new StringContent(JsonSerializer.Serialize(roleList), System.Text.Encoding.UTF8,
                    "application/json")
            };
        roleRemovalRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", adminToken.AccessToken);

        var roleRemovalResponse = await _httpClient.SendAsync(roleRemovalRequest);
        return roleRemovalResponse.IsSuccessStatusCode;
    }

    /// <summary>
    /// Returns the names of realm roles mapped directly on the user, or an empty list on failure.
    /// </summary>
    public async Task<List<string>> GetUserRealmRolesAsync(string userId)
    {
        var adminToken = await GetAccessTokenAsync();

        var request = new HttpRequestMessage(HttpMethod.Get,
            $"{_settings.Authority}/admin/realms/{_settings.Realm}/users/{userId}/role-mappings/realm");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", adminToken.AccessToken);

        var response = await _httpClient.SendAsync(request);
        if (!response.IsSuccessStatusCode)
            return [];

        var responseContent = await response.Content.ReadAsStringAsync();

        // Deserialize the JSON response into a list of dictionaries.
        var roles = JsonSerializer.Deserialize<List<Dictionary<string, object>>>(responseContent);

        // Extract each role's name.
        return roles?.Select(r => r["name"].ToString() ?? string.Empty).ToList() ?? [];
    }

    /// <summary>
    /// Deletes the user by id and reports only whether the server answered with a success status.
    /// </summary>
    public async Task<bool> DeleteUserAsync(string userId)
    {
        var adminToken = await GetAccessTokenAsync();
        var request = new HttpRequestMessage(HttpMethod.Delete,
            $"{_settings.Authority}/admin/realms/{_settings.Realm}/users/{userId}");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", adminToken.AccessToken);

        var response = await _httpClient.SendAsync(request);
        return response.IsSuccessStatusCode;
    }

    /// <summary>
    /// Sets a new permanent password; the endpoint receives the single credential object, not the
    /// array around it.
    /// </summary>
    public async Task<bool> ResetUserPasswordAsync(string userId, string newPassword)
    {
        var adminToken = await GetAccessTokenAsync();

        var credentialUpdate = new[]
        {
            new { type = "password", value = newPassword, temporary = false }
        };

        var request = new HttpRequestMessage(HttpMethod.Put,
            $"{_settings.Authority}/admin/realms/{_settings.Realm}/users/{userId}/reset-password")
        {
            Content = new StringContent(JsonSerializer.Serialize(credentialUpdate[0]), System.Text.Encoding.UTF8,
                "application/json")
        };

        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", adminToken.AccessToken);

        var response = await _httpClient.SendAsync(request);
        return response.IsSuccessStatusCode;
    }

    /// <summary>
    /// Sends only email, first and last name in the PUT body.
    /// </summary>
    public async Task<bool> UpdateUserAsync(string userId, string email, string firstName,
        string lastName)
    {
        var adminToken = await GetAccessTokenAsync();
        var user = new
        {
            email,
            firstName,
            lastName
        };
        var request = new HttpRequestMessage(HttpMethod.Put,
            $"{_settings.Authority}/admin/realms/{_settings.Realm}/users/{userId}")
        {
            Content = new StringContent(JsonSerializer.Serialize(user), System.Text.Encoding.UTF8,
                "application/json")
        };

        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", adminToken.AccessToken);

        var response = await _httpClient.SendAsync(request);
        return response.IsSuccessStatusCode;
    }

    /// <summary>
    /// Parses usernames of the form "oe+{merchantId}+{email}". The out value always carries the
    /// username, even when false is returned. For "oe+42+" followed by an email, splitting gives
    /// "oe" and "42", MerchantId becomes 42, and the first 6 characters are removed, so '+' signs
    /// inside the email survive and its original casing is kept.
    /// </summary>
    public bool IsTorroZoKeycloakSegmentedCustomer(string username,
        out KeycloakTorroZoCustomer keycloakTorroZoCustomer)
    {
        if (username.IsNullOrEmpty()) username = string.Empty;
        keycloakTorroZoCustomer = new KeycloakTorroZoCustomer()
        {
            CustomerUsername = username
        };
        var splitResult = username.ToLower().Split('+');
        // At least two '+' separators are needed; a null or empty username becomes "" and fails
        // here.
        if (splitResult is not { Length: >= 3 }) return false;
        if (splitResult[0] != "oe") return false;
        keycloakTorroZoCustomer.MerchantId = splitResult[1].GetLongIntegerValueFromObject();
        if (keycloakTorroZoCustomer.MerchantId <= 0) return false;
        keycloakTorroZoCustomer.Email = username.Remove(0, splitResult[0].Length + 1 + splitResult[1].Length + 1) ??
                                       string.Empty;
        // The remainder counts as an email only if it has one '@' with no whitespace and a dot
        // somewhere after it.
        return System.Text.RegularExpressions.Regex.IsMatch(keycloakTorroZoCustomer.Email,
            @"^[^@\s]+@[^@\s]+\.[^@\s]+$");
    }

    /// <summary>
    /// Builds the username format that IsTorroZoKeycloakSegmentedCustomer parses, lowercasing the
    /// email.
    /// </summary>
    public string GenerateKeycloakTorroZoConsumerId(string email, long ownerMerchantId)
    {
        return $"oe+{ownerMerchantId}+{email.ToLower()}";
    }

    // Recursively search for the group and subgroups
    private async Task<string?> FindGroupIdRecursiveAsync(List<Dictionary<string, object>> groups,
        string targetGroupName, string accessToken)
    {
        // Searches depth-first in pre-order: each group's own name is checked before its children
        // are fetched, and its whole subtree is searched before the next sibling.
        foreach (var group in groups)
        {
            if (group.TryGetValue("name", out var gName) && gName?.ToString() == targetGroupName)
            {
                return group["id"]?.ToString();
            }

            // If the group has subgroups, check them
            if (group.TryGetValue("id", out var groupId) && groupId?.ToString() is string groupIdStr)
            {
                var subGroups = await FetchGroupsAsync(
                    $"{_settings.Authority}/admin/realms/{_settings.Realm}/groups/{groupIdStr}/children",
                    accessToken);
                // An empty or failed child fetch ends that branch without stopping the search of
                // the remaining siblings.
                if (subGroups != null && subGroups.Count > 0)
                {
                    var foundId = await FindGroupIdRecursiveAsync(subGroups, targetGroupName, accessToken);
                    if (!string.IsNullOrEmpty(foundId))
                        return foundId;
                }
            }
        }
        // Null means no match at any depth; GetGroupIdAsync turns it into an empty string.
        return null;
    }

    /// <summary>
    /// Returns null instead of throwing when the server answers with a non-success status.
    /// </summary>
    private async Task<List<Dictionary<string, object>>?> FetchGroupsAsync(string url, string accessToken)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

        var response = await _httpClient.SendAsync(request);
        if (!response.IsSuccessStatusCode) return null;

        var content = await response.Content.ReadAsStringAsync();
        return JsonSerializer.Deserialize<List<Dictionary<string, object>>>(content);
    }

    /// <summary>
    /// Reads the sub claim from a JWT's payload section only; any decoding or JSON failure, a
    /// missing claim or a token without exactly three parts gives null.
    /// </summary>
    private string? GetUserIdFromAccessToken(string accessToken)
    {
        if (string.IsNullOrWhiteSpace(accessToken))
            return null;

        var parts = accessToken.Split('.');
        if (parts.Length != 3) // Ensure token is valid (header.payload.signature)
            return null;

        try
        {
            var payload = parts[1].Replace('-', '+').Replace('_', '/'); // Extract the payload (base64url to base64)
            // Pads to a multiple of four, e.g. a 10-character payload gets (4 - 2) % 4 = 2 '='
            // characters, while a 12-character one gets (4 - 0) % 4 = 0.
            payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '='); // Ensure proper padding

            var jsonBytes = Convert.FromBase64String(payload);
            var jsonString = System.Text.Encoding.UTF8.GetString(jsonBytes);

            using var jsonDoc = System.Text.Json.JsonDocument.Parse(jsonString);
            if (jsonDoc.RootElement.TryGetProperty("sub", out var subClaim))
            {
                return subClaim.GetString(); // This is the user's ID (sub claim)
            }
        }
        catch
        {
            // Ignore errors, return null
        }

        return null;
    }
}
