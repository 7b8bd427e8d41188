/*
 * Plain data carriers for merchant registration, social sign-in, account linking and OAuth
 * exchanges, with no behavior of their own. Non-nullable strings default to the empty string and
 * arrays to an empty array, so readers get empty values rather than null. Nullable members mark
 * data that may be absent.
 */
using TorroZo.Common.Core;
using TorroZo.Common.Core.Accounts;

namespace TorroZo.Services.Core.Accounts;

/// <summary>
/// Carries the fields for completing a merchant registration. Nothing here checks them; for
/// example, TermsAccepted defaults to false and is never enforced by this class.
/// </summary>
public class CompleteMerchantRegistrationDto
{
    public MerchantType BusinessType { get; set; }

    public string MerchantName { get; set; } = string.Empty;
    public DbObjectId CountryId { get; set; }

    public string? PhoneNumber { get; set; }
    public DbObjectId CurrencyId { get; set; }
    public DbObjectId LanguageId { get; set; }
    public string Timezone { get; set; } = string.Empty;
    public string? Email { get; set; }
    public bool TermsAccepted { get; set; }
}

/// <summary>
/// Token and AccessToken are separate nullable values, and the two flags are independent; no rule
/// in this class ties them to each other or to RedirectUrl.
/// </summary>
public class SocialAuthResult
{
    public string? Token { get; set; }
    public string? AccessToken { get; set; }
    public string? RefreshToken { get; set; }
    public bool RequiresRegistration { get; set; }
    public bool RequiresLinking { get; set; }
    public string RedirectUrl { get; set; } = string.Empty;
}

public class MerchantRegistrationResult
{
    public bool Success { get; set; }
    
    /// <summary>
    /// Defaults to empty, so a failed result carries "" rather than null.
    /// </summary>
    public string AccessToken { get; set; } = string.Empty;
    
    public string? RefreshToken { get; set; }
    
    public Merchant? Merchant { get; set; }
    public Contact? Contact { get; set; }
}

public class AccountLinkingResult
{
    public bool Success { get; set; }
    public string AccessToken { get; set; } = string.Empty;
    public string? RefreshToken { get; set; }
    public string LinkedProvider { get; set; } = string.Empty;
}

public class OAuthTokenResponse
{
    public string AccessToken { get; set; } = string.Empty;
    public string? RefreshToken { get; set; }
    public int? ExpiresIn { get; set; }
    public string? TokenType { get; set; }
    public string? Scope { get; set; }
    public string? IdToken { get; set; }
}

public class SocialUserProfile
{
    public SocialProvider Provider { get; set; }
    public string ProviderUserId { get; set; } = string.Empty;
    public string ProviderUsername { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string? FirstName { get; set; }
    public string? LastName { get; set; }
    public string? DisplayName { get; set; }
    public string? ProfilePictureUrl { get; set; }
}

/// <summary>
/// Scopes starts as an empty array, so it can be enumerated or joined without a null check.
/// </summary>
public class OAuthProviderConfig
{
    public string ClientId { get; set; } = string.Empty;
    public string ClientSecret { get; set; } = string.Empty;
    public string AuthorizationEndpoint { get; set; } = string.Empty;
    public string TokenEndpoint { get; set; } = string.Empty;
    public string UserInfoEndpoint { get; set; } = string.Empty;
    public string[] Scopes { get; set; } = Array.Empty<string>();
}
