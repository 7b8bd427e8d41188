/*
 * Handles password sign-in, two-factor completion, JWT and refresh-token issue, and credential
 * upkeep for contacts. AuthenticateAsync finds the contact and loads its credentials record. If no
 * password hash is stored, it falls back to AttemptLegacyUserMigration. Otherwise it checks
 * lockout, password, merchant membership and two-factor state before recording the login and
 * issuing tokens. When two-factor is on, it throws TwoFactorRequiredException, and the caller
 * finishes with AuthenticateWithTotpAsync using the contact id carried in that exception. The
 * static pair at the end signs and checks tokens with a key from configuration, not with the
 * OeCore key used elsewhere.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Text;
using System.Text.Json;
using System.Security.Claims;
using System.Security.Cryptography;
using Microsoft.Extensions.Configuration;
using TorroZo.Common.Core.Accounts;
using TorroZo.Common.Global;
using TorroZo.Common.Security;
using TorroZo.Data.Repositories.Core.Accounts;
using TorroZo.Services.Old.Accounts;
using Microsoft.AspNetCore.Identity; // PasswordHasher & enums
using Microsoft.Extensions.Caching.Memory;
using Microsoft.IdentityModel.Tokens;
using TorroZo.Common.Platform;
using TorroZo.Services.Security;

namespace TorroZo.Services.Core.Accounts;

public class NativeAuthService : IOEliteService {
	public NativeAuthService(
			OeCore               oeCore
			, AuthCredentialsRepository    authCredentialsRepository
			, ContactService      contactService
			, LegacyUserService            legacyUserService
			, PermissionService    permissionService
			, TotpMfaService               totpMfaService
			, IMemoryCache       cache) {
		_oeCore                    = oeCore;
		_authCredentialsRepository = authCredentialsRepository;
		_contactService            = contactService;
		_legacyUserService         = legacyUserService;
		_permissionService = permissionService;
		_totpMfaService              = totpMfaService;
		// Built here rather than injected, so every instance uses the hasher's default options for
		// both hashing and verifying.
		_passwordHasher  = new PasswordHasher<Contact>();
	}

	public OeCore OeCore {
		get { return _oeCore; }
	}
	/// <summary>
	/// Supplies logging, the signing key for issued tokens, and the platform merchant id used for
	/// staff detection and merchant access checks.
	/// </summary>
	private OeCore _oeCore;
	/// <summary>
	/// Credentials records are read here by contact id and by refresh token; each record holds the
	/// hash, lockout state, login counters and the current refresh token.
	/// </summary>
	private AuthCredentialsRepository _authCredentialsRepository;
	private ContactService _contactService;
	/// <summary>
	/// Used only by AttemptLegacyUserMigration to check a password against legacy users.
	/// </summary>
	private LegacyUserService _legacyUserService;
    /// <summary>
    /// Used only to build the perm_hash claim and by the obsolete permission-list method.
    /// </summary>
    private PermissionService _permissionService;

	private readonly PasswordHasher<Contact>  _passwordHasher;
	/// <summary>
	/// Checks the code in AuthenticateWithTotpAsync; accepting a backup code changes the stored
	/// credentials, which is why that method reads them again afterwards.
	/// </summary>
	private readonly TotpMfaService           _totpMfaService;

    /// <summary>
    /// Returns null for blank input, an unknown contact or a failed legacy match. Throws
    /// UnauthorizedAccessException for lockout, a wrong password or a merchant mismatch, so callers
    /// must handle both signals. The merchant check runs only when a merchant with an id and at
    /// least one role are both passed.
    /// </summary>
    public async Task<AuthTokenResponse> AuthenticateAsync(
			string                   emailOrUsername
			, string                 password
			, Merchant               ownerMerchant      = null
			, List<PlatformRole> operatingPlatformRoles = null) {
        // 1. Find contact by email, phone, or username
        if (string.IsNullOrWhiteSpace(emailOrUsername) ||
            string.IsNullOrWhiteSpace(password))
        {
            // Blank input returns before any lookup, so it never counts toward lockout.
            OeCore.LogWarning($"Authentication failed: empty email/username or password");
            return null;
        }

        OeCore.LogInformation($"Looking for contact with email/username: {emailOrUsername}");
		
		var contact = await _contactService.GetContactByEmailOrUsernameAsync(emailOrUsername);
		if (contact == null) {
			// An unknown contact returns null without recording a failed attempt, the same reply
			// as a failed legacy match.
			OeCore.LogWarning($"Contact not found for email/username: {emailOrUsername}");
			return null;
		}
		
		OeCore.LogInformation($"Found contact: {contact.Id}, email: {contact.PrimaryEmail}");

		// 2. Get auth credentials
		var authCredentials = await _authCredentialsRepository.GetByContactIdAsync(contact.Id);
		// Both a missing record and a record without a hash take the legacy path. The existing
		// record is passed along so it is completed rather than duplicated. After a successful
		// migration the hash is stored, so later attempts take the normal path below.
		if (authCredentials == null || string.IsNullOrEmpty(authCredentials.PasswordHash)) {
			// Try to migrate legacy user (also over credentials made without a password, e.g. by e-mail verification)
			return await AttemptLegacyUserMigration(emailOrUsername, password, contact, ownerMerchant, operatingPlatformRoles, authCredentials);
		}

		// 3. Check if account is locked
		if (IsAccountLockedOut(authCredentials)) {
			// IsAccountLockedOut has already ensured LockoutEndUtc has a value. Example: a lockout
			// ending 90 seconds from now gives 1.5 minutes, reported as 2 after Math.Ceiling.
			var minutesRemaining = (authCredentials.LockoutEndUtc.Value - DateTime.UtcNow).TotalMinutes;
			var ex = new UnauthorizedAccessException($"Account is locked due to too many failed login attempts. Please try again in {Math.Ceiling(minutesRemaining)} minute(s).");
			// The Data entries let callers read the end time and the minutes without parsing the
			// message.
			ex.Data["lockout_end"] = authCredentials.LockoutEndUtc.Value;
			ex.Data["minutes_remaining"] = Math.Ceiling(minutesRemaining);
			throw ex;
		}

		// 3. Validate password
		var passwordValid = ValidatePassword(contact, authCredentials.PasswordHash, password);
		// The password is checked only after the lockout test, so while locked even the right
		// password is refused and no further failures are counted.
		if (!passwordValid) {
			// Record failed attempt
			await RecordFailedLoginAttempt(authCredentials);
			// RecordFailedLoginAttempt gets the count as loaded; the local copy is then raised by
			// one so the reply reflects this attempt. Example: a stored count of 3 becomes 4 here,
			// leaving 1 remaining attempt. A stored count of 4 becomes 5, which picks the locked
			// message and reports 0 remaining.
			authCredentials.AccessFailedCount++; // the store counted this attempt; count it here too
			var remainingAttempts = 5 - authCredentials.AccessFailedCount;
			// The 5 and the 30 minutes in this text are literals; neither is read from the
			// credentials record.
			var message = authCredentials.AccessFailedCount >= 5 
				? "Account has been locked due to too many failed login attempts. Please try again in 30 minutes."
				: $"Invalid username or password. You have {remainingAttempts} attempt(s) remaining before your account is locked.";
			var ex = new UnauthorizedAccessException(message);
			ex.Data["failed_attempts"] = authCredentials.AccessFailedCount;
			ex.Data["remaining_attempts"] = remainingAttempts;
			ex.Data["is_locked"] = authCredentials.AccessFailedCount >= 5;
			throw ex;
		}

		// 4. Validate merchant access
		if (ownerMerchant != null && ownerMerchant.Id.IsNotNullOrEmpty() &&
				operatingPlatformRoles != null                                                                &&
				operatingPlatformRoles.Count                                       > 0
				&& ValidateMerchantAccess(contact, ownerMerchant, operatingPlatformRoles) == false)
			throw new UnauthorizedAccessException("Contact not member of the merchant");

		// 5. Check 2FA status
		if (authCredentials.TwoFactorEnabled)
		{
			// 2FA is enabled - must provide TOTP code via AuthenticateWithTotpAsync
			OeCore.LogInformation($"2FA is enabled for contact {contact.Id}, awaiting TOTP validation");
			// The password has been accepted, but no login is recorded and no token is issued yet.
			// contact_id is the value the caller passes back to AuthenticateWithTotpAsync;
			// merchant_id is null when no merchant was given.
			var ex = new Common.Security.TwoFactorRequiredException("Two-factor authentication is required");
			ex.Data["contact_id"] = contact.Id.ToString();
			ex.Data["merchant_id"] = ownerMerchant?.Id.ToString();
			ex.Data["requires_2fa"] = true;
			throw ex;
		}

		// 6. Record successful login
		await RecordSuccessfulLogin(authCredentials);

		// 7. Generate tokens
		var tokenResponse = GenerateJwtToken(contact, operatingPlatformRoles, ownerMerchant);
		
		// 8. Store refresh token
		await StoreRefreshToken(authCredentials, tokenResponse.RefreshToken);

		// Each login path calls RecordSuccessfulLogin before StoreRefreshToken. StoreRefreshToken
		// saves the whole credentials object, so the reset failure count and login stamp must
		// already be on it.
		return tokenResponse;
	}

    /// <summary>
    /// Complete authentication with TOTP/2FA code (TOTP-first login flow)
    /// Called after AuthenticateAsync throws TwoFactorRequiredException
    /// </summary>
    public async Task<AuthTokenResponse> AuthenticateWithTotpAsync(
        DbObjectId contactId,
        string totpCode,
        Merchant ownerMerchant = null,
        List<PlatformRole> operatingPlatformRoles = null)
    {
        // 1. Find contact
        var contact = await _contactService.GetContactAsync(contactId);
        // Starts from the contact id alone, as carried in the TwoFactorRequiredException data,
        // plus the code.
        if (contact == null)
        {
            OeCore.LogWarning($"Contact not found for 2FA completion: {contactId}");
            return null;
        }

        // 2. Get auth credentials
        var authCredentials = await _authCredentialsRepository.GetByContactIdAsync(contactId);
        // A missing record or disabled two-factor returns null, not an exception, so this method
        // cannot sign in an account that has no two-factor.
        if (authCredentials == null || !authCredentials.TwoFactorEnabled)
        {
            OeCore.LogWarning($"2FA not enabled for contact {contactId}");
            return null;
        }

        // 3. Validate TOTP code
        var validationResult = await _totpMfaService.ValidateTotpAsync(contactId, totpCode);
        if (!validationResult.IsValid)
        {
            OeCore.LogWarning($"Invalid TOTP code for contact {contactId}: {validationResult.Error}");
            // Uses the TOTP service's own error text when it gives one, otherwise a fixed message.
            throw new UnauthorizedAccessException(validationResult.Error ?? "Invalid authentication code");
        }
        // Without this re-read, StoreRefreshToken below would save the copy loaded before
        // validation and write the used backup code back.
        authCredentials = await _authCredentialsRepository.GetByContactIdAsync(contactId); // re-read: a used backup code is gone from the store

        // 4. Validate merchant access (if specified)
        if (ownerMerchant != null && ownerMerchant.Id.IsNotNullOrEmpty() &&
            operatingPlatformRoles != null &&
            operatingPlatformRoles.Count > 0 &&
            !ValidateMerchantAccess(contact, ownerMerchant, operatingPlatformRoles))
        {
            throw new UnauthorizedAccessException("Contact not member of the merchant");
        }

        // 5. Record successful login
        await RecordSuccessfulLogin(authCredentials);
        // validationResult.Method tells how the code was accepted; it is only logged.
        OeCore.LogInformation($"2FA authentication successful for contact {contactId} using {validationResult.Method}");

        // 6. Generate tokens
        var tokenResponse = GenerateJwtToken(contact, operatingPlatformRoles, ownerMerchant);

        // 7. Store refresh token
        await StoreRefreshToken(authCredentials, tokenResponse.RefreshToken);

        return tokenResponse;
    }

    /// <summary>
    /// Issues tokens with no password, lockout or two-factor check and without saving the refresh
    /// token. ValidateRefreshTokenAsync finds only stored tokens, so a caller that wants the
    /// refresh token usable must pass it to StoreRefreshToken.
    /// </summary>
    public AuthTokenResponse GenerateTokensForContact(Contact contact, List<PlatformRole> platformRoles, Merchant merchant) { return GenerateJwtToken(contact, platformRoles, merchant); }
    /// <summary>
    /// Same as the method above, but through the impersonation builder, which records
    /// impersonatedBy in a claim.
    /// </summary>
    public AuthTokenResponse GenerateImpersonationTokensForContact(Contact contact, List<PlatformRole> platformRoles, Merchant merchant, string impersonatedBy) { return GenerateImpersonationJwtToken(contact, platformRoles, merchant, impersonatedBy); }

    /// <summary>
    /// An empty hash or empty password fails without calling the hasher. SuccessRehashNeeded counts
    /// as a match, but the stored hash is not rewritten here and keeps its existing format.
    /// </summary>
    private bool ValidatePassword(Contact contact, string storedHash, string password) {
		if (string.IsNullOrEmpty(storedHash) || string.IsNullOrEmpty(password))
			return false;
		var result = _passwordHasher.VerifyHashedPassword(contact, storedHash, password);
		return result == PasswordVerificationResult.Success || result == PasswordVerificationResult.SuccessRehashNeeded;
	}

	/// <summary>
	/// Runs only when AuthenticateAsync found no usable hash. A null from the legacy service ends
	/// the attempt with null and writes nothing. A match turns the legacy record into native
	/// credentials, then applies the same lockout, merchant and two-factor checks as the main path.
	/// </summary>
	private async Task<AuthTokenResponse?> AttemptLegacyUserMigration(
		string emailOrUsername, 
		string password, 
		Contact? contact, 
		Merchant? ownerMerchant,
		List<PlatformRole>? operatingPlatformRoles,
		AuthCredentials? existingCredentials = null){
		
		// Try to validate against legacy users
		var legacyUser = await _legacyUserService.AuthenticateLegacyUserAsync(emailOrUsername, password);
		if (legacyUser == null)
			return null;

		// Create new auth credentials, or complete the password-less record there is (e.g. from e-mail verification)
		var authCredentials = existingCredentials ?? new AuthCredentials { ContactId = contact.Id };
		// The hash is made from the password the legacy service just accepted, so from now on this
		// contact is verified natively.
		authCredentials.PasswordHash = _passwordHasher.HashPassword(contact, password);
		authCredentials.SecurityStamp = Guid.NewGuid().ToString();
		// Email confirmation and two-factor are OR-ed, so a flag already set on a password-less
		// record survives. The other fields are taken from the legacy user as they are,
		// overwriting any existing values.
		authCredentials.EmailConfirmed = legacyUser.EmailConfirmed || authCredentials.EmailConfirmed;
		authCredentials.PhoneNumberConfirmed = legacyUser.PhoneNumberConfirmed;
		authCredentials.TwoFactorEnabled = legacyUser.TwoFactorEnabled || authCredentials.TwoFactorEnabled;
		authCredentials.LockoutEnabled = legacyUser.LockoutEnabled;
		// DateTime.MinValue on the legacy side means no lockout end and becomes null, which
		// IsAccountLockedOut treats as not locked.
		authCredentials.LockoutEndUtc = legacyUser.LockoutEndDateUtc == DateTime.MinValue ? null : legacyUser.LockoutEndDateUtc;
		authCredentials.AccessFailedCount = legacyUser.AccessFailedCount;
		authCredentials.LastLoginUtc = DateTime.UtcNow; // logins counted by RecordSuccessfulLogin below

		// A new record is created; a passed-in record is updated. The save comes before the
		// lockout check, so a locked legacy account is still migrated, and later attempts get the
		// main path's lockout handling.
		await (existingCredentials == null ? _authCredentialsRepository.CreateAsync(authCredentials) : _authCredentialsRepository.UpdateAsync(authCredentials));

		// Check if migrated account is locked
		if (IsAccountLockedOut(authCredentials)) {
			var minutesRemaining = (authCredentials.LockoutEndUtc.Value - DateTime.UtcNow).TotalMinutes;
			var ex = new UnauthorizedAccessException($"Account is locked due to too many failed login attempts. Please try again in {Math.Ceiling(minutesRemaining)} minute(s).");
			ex.Data["lockout_end"] = authCredentials.LockoutEndUtc.Value;
			ex.Data["minutes_remaining"] = Math.Ceiling(minutesRemaining);
			throw ex;
		}

		// Validate merchant access
		if (ownerMerchant != null && ownerMerchant.Id.IsNotNullOrEmpty() &&
				operatingPlatformRoles != null &&
				operatingPlatformRoles.Count > 0 &&
				!ValidateMerchantAccess(contact, ownerMerchant, operatingPlatformRoles))
			throw new UnauthorizedAccessException("Contact not member of the merchant");

		// Check 2FA status
		if (authCredentials.TwoFactorEnabled) {
			// Two-factor state is already saved, so the caller can complete this login through
			// AuthenticateWithTotpAsync like any native account.
			OeCore.LogInformation($"2FA is enabled for contact {contact.Id}, awaiting TOTP validation");
			var ex = new Common.Security.TwoFactorRequiredException("Two-factor authentication is required");
			ex.Data["contact_id"] = contact.Id.ToString();
			ex.Data["merchant_id"] = ownerMerchant?.Id.ToString();
			ex.Data["requires_2fa"] = true;
			throw ex;
		}

		// Record the login, generate tokens and store the refresh token, as the main path does
		await RecordSuccessfulLogin(authCredentials);
		var tokenResponse = GenerateJwtToken(contact, operatingPlatformRoles, ownerMerchant);
		await StoreRefreshToken(authCredentials, tokenResponse.RefreshToken);
		return tokenResponse;
	}

	/// <summary>
	/// Generate JWT Token with standard OAuth 2.0 structure
	/// Uses traditional JWT library for proper .NET JWT standard implementation
	/// </summary>
	/// <param name="contact"></param>
	/// <param name="operatingPlatformRoles"></param>
	/// <param name="ownerMerchant"></param>
	/// <returns></returns>
	private AuthTokenResponse GenerateJwtToken(Contact contact, List<PlatformRole> operatingPlatformRoles, Merchant ownerMerchant) {
		// Builds a one-hour HMAC-SHA256 access token plus a separate random refresh token. The
		// handler's default outbound map still shortens the other long claim names when writing
		// the token. Name identifier, email address and name become nameid, email and unique_name,
		// so readers of the raw token see the short forms.
		var tokenHandler = new JwtSecurityTokenHandler();
		tokenHandler.OutboundClaimTypeMap.Remove(ClaimTypes.Role); // enum names stay under ClaimTypes.Role; "role" holds the one primary role
		// The key is this string's UTF-8 bytes; anything validating these tokens must use the same
		// bytes.
		var secretKey = OeCore.AppClientGlobalSecretKey; // Get from OeCore configuration
		var key = Encoding.UTF8.GetBytes(secretKey);
		
		// Prepare display name
		var displayName = $"{contact.FirstName} {contact.LastName}".Trim();
		
		// The owner merchant wins, otherwise the associated one, otherwise DbObjectId.Empty,
		// because the ?? binds inside the else branch. Example: no owner and associated M2 gives
		// M2.
		var merchantIdRaw = contact.OwnerMerchantId.IsNotNullOrEmpty() ? contact.OwnerMerchantId : contact.AssociatedMerchantId ?? DbObjectId.Empty;
		var merchantId    = merchantIdRaw;
		
		// === STANDARD JWT CLAIMS (OAuth 2.0 compliant) ===
		var claims = new List<Claim>();
		
		// Standard subject claim (OAuth 2.0 required)
		claims.Add(new Claim("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier", contact.Id.ToString()));
		
		// Standard .NET Claims
		claims.Add(new Claim("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/emailaddress", contact.PrimaryEmail ?? ""));
		// Missing parts collapse through Trim. Example: first name Ana with a null last name gives
		// "Ana"; both null gives an empty name.
		claims.Add(new Claim("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name", displayName));
		
		// Custom TorroZo claims for application-specific data
		claims.Add(new Claim("torrozo:user_id", contact.Id.ToString()));
		// This is the resolved contact merchant from above; the ownerMerchant argument goes into
		// torrozo:owner_merchant_id instead.
		claims.Add(new Claim("torrozo:merchant_id", merchantId.ToString()));
		
		// Note: Impersonation claims are added in GenerateImpersonationJwtToken method

		// NOTE: Permissions are NO LONGER embedded in JWT (breaks OAuth 2.0 standards)
		// Instead, permission checks are querying resolved permissions from the DB/API
		var operatingRoles = new List<string>();

		// Add platform roles if any exist
		if (operatingPlatformRoles != null && operatingPlatformRoles.Count > 0) {
			// Add all platform roles
			foreach (var platformRole in operatingPlatformRoles) {
				// Each role is kept twice: as an enum name for the torrozo JSON claim, and as a
				// ClaimTypes.Role claim.
				operatingRoles.Add(platformRole.ToString());
				claims.Add(new Claim("http://schemas.microsoft.com/ws/2008/06/identity/claims/role", platformRole.ToString()));
			}
			
			// Pick the highest priority role as "current" role for permission checks
			// Higher enum values = higher privilege (e.g., SuperAdmin=9999 > MerchantOwner=99 > CustomerContact=0)
			var primaryRole = operatingPlatformRoles.OrderByDescending(r => (int)r).First();
			
			// Add permission hash for quick permission checks (optional optimization)
			var permissionHash = GetPermissionHashForUser(contact.Id, primaryRole);
			// The hash covers only the highest-valued role's permissions, and is an empty string
			// if the permission lookup failed.
			claims.Add(new Claim("perm_hash", permissionHash));
		}
		
		// Add merchant context if applicable
		if (ownerMerchant != null && ownerMerchant.Id.IsNotNullOrEmpty()){
			claims.Add(new Claim("torrozo:owner_merchant_id", ownerMerchant.Id.ToString()));
		}
		
		// Legacy TorroZo format for backward compatibility with existing systems
		var torrozoClaimData = new {
			user_id = contact.Id.ToString(),
			merchant_id = merchantId.ToString(),
			permissions = operatingRoles.ToArray(),
			allowed_apps = Array.Empty<string>(),
			allowed_features = Array.Empty<string>()
		};
		// The permissions field holds role enum names, not permission ids, and both allowed lists
		// are always empty. Example: roles Admin and Support give permissions ["Admin","Support"]
		// inside the serialized object.
		claims.Add(new Claim("torrozo", JsonSerializer.Serialize(torrozoClaimData)));
		
		// Add user type and associated metadata for easy role checking
		if (operatingPlatformRoles != null && operatingPlatformRoles.Count > 0) {
			// Determine user type and roles based on platform role enum
			var userType = "customer";
			var roles    = new List<string>();
			
			// The staff branch is chosen only by AssociatedMerchantId matching the platform
			// merchant; OwnerMerchantId plays no part in choosing a branch.
			if (contact.AssociatedMerchantId == OeCore.Presets.Platform.PlatformMerchantId) {
				// TorroZo staff/employees (platform merchant with PlatformRole enum)
				userType = "staff";
				foreach (var platformRole in operatingPlatformRoles) {
					switch (platformRole) {
						case PlatformRole.CustomerContact: roles.Add("customer_contact"); break;
						// SuperAdmin and Admin both add admin and super_admin; Distinct below
						// keeps one of each.
						case PlatformRole.SuperAdmin:      roles.AddRange(["global_admin","admin" ,"super_admin"]); break;
						case PlatformRole.Admin:           roles.AddRange(["admin", "super_admin"]); break;
						case PlatformRole.Support:         roles.AddRange(["support", "torrozo_support"]); break;
						case PlatformRole.FinanceAdmin:    roles.Add("finance_admin"); break;
						case PlatformRole.FinanceOperator: roles.Add("finance_operator"); break;
						case PlatformRole.WebsiteAdmin:    roles.Add("website_admin"); break;
						case PlatformRole.WebsiteOperator:       roles.Add("website_operator"); break;
						case PlatformRole.InventoryAdmin:        roles.Add("inventory_admin"); break;
						case PlatformRole.InventoryOperator:     roles.Add("inventory_operator"); break;
						case PlatformRole.MarketingAdmin:        roles.Add("marketing_admin"); break;
						case PlatformRole.MarketingOperator:     roles.Add("marketing_operator"); break;
						case PlatformRole.CustomerAdmin:         roles.Add("customer_admin"); break;
						case PlatformRole.CustomerOperator:      roles.Add("customer_operator"); break;
						case PlatformRole.SalesAdmin:            roles.Add("sales_admin"); break;
						case PlatformRole.SalesOperator:         roles.Add("sales_operator"); break;
						// Any role without a case above, MerchantOwner and MerchantAdmin included,
						// gets the support names in the staff branch.
						default:                           roles.AddRange(["support", "torrozo_support"]); break;
					}
				}
			} else if (contact.AssociatedMerchantId.IsNotNullOrEmpty()) {
				// Merchant staff (employees of other merchants)
				userType = "merchant";
				foreach (var merchantRole in operatingPlatformRoles) {
					switch (merchantRole) {
						case PlatformRole.CustomerContact: roles.Add("customer_contact"); break;
						// MerchantOwner also adds the generic admin name in this branch and in the
						// customer branch.
						case PlatformRole.MerchantOwner:   roles.AddRange(["merchant_owner", "admin"]); break;
						case PlatformRole.MerchantAdmin:   roles.Add("merchant_admin"); break;
						case PlatformRole.FinanceAdmin:    roles.Add("finance_admin"); break;
						case PlatformRole.FinanceOperator: roles.Add("finance_operator"); break;
						case PlatformRole.WebsiteAdmin:    roles.Add("website_admin"); break;
						case PlatformRole.WebsiteOperator:       roles.Add("website_operator"); break;
						case PlatformRole.InventoryAdmin:        roles.Add("inventory_admin"); break;
						case PlatformRole.InventoryOperator:     roles.Add("inventory_operator"); break;
						case PlatformRole.MarketingAdmin:        roles.Add("marketing_admin"); break;
						case PlatformRole.MarketingOperator:     roles.Add("marketing_operator"); break;
						case PlatformRole.CustomerAdmin:         roles.Add("customer_admin"); break;
						case PlatformRole.CustomerOperator:      roles.Add("customer_operator"); break;
						case PlatformRole.SalesAdmin:            roles.Add("sales_admin"); break;
						case PlatformRole.SalesOperator:         roles.Add("sales_operator"); break;
						// Roles without a case here, such as SuperAdmin, Admin or Support, become
						// merchant_staff.
						default:                                   roles.Add("merchant_staff"); break;
					}
				}
			} else {
				// End customers (no associated merchant)
				userType = "customer";
				// Same table as the merchant branch except the default, which is customer_contact.
				foreach (var merchantRole in operatingPlatformRoles) {
					switch (merchantRole) {
						case PlatformRole.CustomerContact:  roles.Add("customer_contact"); break;
						case PlatformRole.MerchantOwner:    roles.AddRange(["merchant_owner", "admin"]); break;
						case PlatformRole.MerchantAdmin:    roles.Add("merchant_admin"); break;
						case PlatformRole.FinanceAdmin:     roles.Add("finance_admin"); break;
						case PlatformRole.FinanceOperator:  roles.Add("finance_operator"); break;
						case PlatformRole.WebsiteAdmin:     roles.Add("website_admin"); break;
						case PlatformRole.WebsiteOperator:  roles.Add("website_operator"); break;
						case PlatformRole.InventoryAdmin:   roles.Add("inventory_admin"); break;
						case PlatformRole.InventoryOperator: roles.Add("inventory_operator"); break;
						case PlatformRole.MarketingAdmin:   roles.Add("marketing_admin"); break;
						case PlatformRole.MarketingOperator: roles.Add("marketing_operator"); break;
						case PlatformRole.CustomerAdmin:    roles.Add("customer_admin"); break;
						case PlatformRole.CustomerOperator: roles.Add("customer_operator"); break;
						case PlatformRole.SalesAdmin:       roles.Add("sales_admin"); break;
						case PlatformRole.SalesOperator:    roles.Add("sales_operator"); break;
						default:                            roles.Add("customer_contact"); break;
					}
				}
			}
			
			// Remove duplicates
			roles = roles.Distinct().ToList();
			
			// torrozo:roles holds the de-duplicated names as one JSON array string, not as
			// separate claims.
			claims.Add(new Claim("torrozo:user_type", userType));
			// The single role claim below takes roles.First(), which follows the order of the
			// roles passed in, not the highest-valued role used for perm_hash. Example: a staff
			// contact with Support then SuperAdmin yields support, torrozo_support, global_admin,
			// admin, super_admin, and role becomes support.
			claims.Add(new Claim("torrozo:roles", JsonSerializer.Serialize(roles.ToArray())));
			
			// Add single "role" claim with primary role for simple role-based checks
			if (roles.Any()) {
				// Use first role as primary role for frontend simplicity
				claims.Add(new Claim("role", roles.First()));
			}
		}

		// Issuer and audience are fixed strings that validators must match. The one-hour expiry
		// here and ExpiresIn 3600 below must change together.
		var tokenDescriptor = new SecurityTokenDescriptor {
			Subject       = new ClaimsIdentity(claims),
			Expires       = DateTime.UtcNow.AddHours(1), // 1 hour expiration
			Issuer        = "TorroZo.Servers.Nexus", // Identifies the TorroZo Platform backend
			Audience      = "torrozo-platform", // Identifies the intended audience (all TorroZo frontends use the same audience)
			SigningCredentials = new SigningCredentials(new SymmetricSecurityKey(key), SecurityAlgorithms.HmacSha256Signature)
		};
		
		var token = tokenHandler.CreateToken(tokenDescriptor);
		var accessToken = tokenHandler.WriteToken(token);
		
		// The refresh token has no link to the access token; only StoreRefreshToken ties it to a
		// credentials record.
		var refreshToken = GenerateRefreshToken();
		
		// CreatedOnUtc is read after signing, so it can trail the token's own issue time slightly.
		return new AuthTokenResponse
		{
			AccessToken = accessToken,
			RefreshToken = refreshToken,
			TokenType = "Bearer",
			ExpiresIn = 3600, // 1 hour in seconds
			CreatedOnUtc = DateTime.UtcNow
		};
	}

	/// <summary>
	/// Generate JWT Token with impersonation tracking
	/// Used when an admin logs in as another user
	/// </summary>
	private AuthTokenResponse GenerateImpersonationJwtToken(
		Contact contact,
		List<PlatformRole> operatingPlatformRoles,
		Merchant ownerMerchant,
		string impersonatedBy){
		
		// Produces the same claims, key, issuer, audience and one-hour life as GenerateJwtToken,
		// plus torrozo:impersonated_by. The role mapping differs: one table serves every contact,
		// and the user type is never staff.
		var tokenHandler = new JwtSecurityTokenHandler();
		tokenHandler.OutboundClaimTypeMap.Remove(ClaimTypes.Role); // enum names stay under ClaimTypes.Role; "role" holds the one primary role
		var secretKey = OeCore.AppClientGlobalSecretKey;
		var key = Encoding.UTF8.GetBytes(secretKey);
		
		var displayName = $"{contact.FirstName} {contact.LastName}".Trim();
		var merchantId    = contact.OwnerMerchantId.IsNotNullOrEmpty() ? contact.OwnerMerchantId : contact.AssociatedMerchantId ?? DbObjectId.Empty;

		var claims = new List<Claim>();
		
		// Standard subject claim
		claims.Add(new Claim("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier", contact.Id.ToString()));
		
		// Standard .NET Claims
		claims.Add(new Claim("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/emailaddress", contact.PrimaryEmail ?? ""));
		claims.Add(new Claim("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name", displayName));
		
		// Custom TorroZo claims
		claims.Add(new Claim("torrozo:user_id", contact.Id.ToString()));
		claims.Add(new Claim("torrozo:merchant_id", merchantId.ToString()));
		// The Claim constructor throws on a null value, so callers must pass a non-null
		// impersonatedBy.
		claims.Add(new Claim("torrozo:impersonated_by", impersonatedBy));

		// Add role claims
		var operatingRoles = new List<string>();

		if (operatingPlatformRoles != null && operatingPlatformRoles.Count > 0) {
			foreach (var platformRole in operatingPlatformRoles) {
				operatingRoles.Add(platformRole.ToString());
				claims.Add(new Claim("http://schemas.microsoft.com/ws/2008/06/identity/claims/role", platformRole.ToString()));
			}
			
			var primaryRole = operatingPlatformRoles.OrderByDescending(r => (int)r).First();
			var permissionHash = GetPermissionHashForUser(contact.Id, primaryRole);
			claims.Add(new Claim("perm_hash", permissionHash));
		}
		
		// Add merchant context
		if (ownerMerchant != null && ownerMerchant.Id.IsNotNullOrEmpty()){
			claims.Add(new Claim("torrozo:owner_merchant_id", ownerMerchant.Id.ToString()));
		}
		
		var torrozoClaimData = new {
			user_id = contact.Id.ToString(),
			merchant_id = merchantId.ToString(),
			permissions = operatingRoles.ToArray(),
			allowed_apps = Array.Empty<string>(),
			allowed_features = Array.Empty<string>()
		};
		claims.Add(new Claim("torrozo", JsonSerializer.Serialize(torrozoClaimData)));
		
		// Add user type and associated metadata for easy role checking
		if (operatingPlatformRoles != null && operatingPlatformRoles.Count > 0) {
			// Merchant staff; a contact with no associated merchant is an end customer
			var userType = contact.AssociatedMerchantId.IsNotNullOrEmpty() ? "merchant" : "customer";
			// Platform staff with an associated merchant get the merchant type here, since this
			// method has no staff branch.
			var roles    = new List<string>();
			
			foreach (var merchantRole in operatingPlatformRoles) {
				switch (merchantRole) {
					case PlatformRole.CustomerContact: roles.Add("customer_contact"); break;
					case PlatformRole.MerchantOwner: roles.AddRange(new[] { "merchant_owner", "admin" }); break;
					case PlatformRole.MerchantAdmin: roles.Add("merchant_admin"); break;
					case PlatformRole.FinanceAdmin: roles.Add("finance_admin"); break;
					case PlatformRole.FinanceOperator: roles.Add("finance_operator"); break;
					case PlatformRole.WebsiteAdmin: roles.Add("website_admin"); break;
					case PlatformRole.WebsiteOperator: roles.Add("website_operator"); break;
					case PlatformRole.InventoryAdmin: roles.Add("inventory_admin"); break;
					case PlatformRole.InventoryOperator: roles.Add("inventory_operator"); break;
					case PlatformRole.MarketingAdmin: roles.Add("marketing_admin"); break;
					case PlatformRole.MarketingOperator: roles.Add("marketing_operator"); break;
					case PlatformRole.CustomerAdmin: roles.Add("customer_admin"); break;
					case PlatformRole.CustomerOperator: roles.Add("customer_operator"); break;
					case PlatformRole.SalesAdmin: roles.Add("sales_admin"); break;
					case PlatformRole.SalesOperator: roles.Add("sales_operator"); break;
					// Global roles such as SuperAdmin, Admin and Support become merchant_staff
					// here, unlike in the staff branch of GenerateJwtToken.
					default: roles.Add("merchant_staff"); break;
				}
			}
			
			roles = roles.Distinct().ToList();
			claims.Add(new Claim("torrozo:user_type", userType));
			claims.Add(new Claim("torrozo:roles", JsonSerializer.Serialize(roles.ToArray())));
			
			if (roles.Any()) {
				// As in GenerateJwtToken, this is the first mapped name in input order.
				claims.Add(new Claim("role", roles.First()));
			}
		}

		var tokenDescriptor = new SecurityTokenDescriptor {
			Subject       = new ClaimsIdentity(claims),
			Expires       = DateTime.UtcNow.AddHours(1),
			Issuer        = "TorroZo.Servers.Nexus",
			Audience      = "torrozo-platform",
			SigningCredentials = new SigningCredentials(new SymmetricSecurityKey(key), SecurityAlgorithms.HmacSha256Signature)
		};
		
		var token = tokenHandler.CreateToken(tokenDescriptor);
		var accessToken = tokenHandler.WriteToken(token);
		
		var refreshToken = GenerateRefreshToken();
		
		return new AuthTokenResponse
		{
			AccessToken = accessToken,
			RefreshToken = refreshToken,
			TokenType = "Bearer",
			ExpiresIn = 3600,
			CreatedOnUtc = DateTime.UtcNow
		};
	}

	/// <summary>
	/// Returns the same OeCore key the two token builders sign with, not the configuration key used
	/// by the static methods below.
	/// </summary>
	private string GetJwtSecret() {
		// Get JWT secret from OeCore global settings - no hardcoded fallbacks!
		// Use AppClientGlobalSecretKey as it's the actual consistent secret used by NativeAuthService
		return OeCore.AppClientGlobalSecretKey;
	}

	/// <summary>
	/// 32 random bytes encode to 44 Base64 characters: ten full 3-byte groups give 40, and the last
	/// 2 bytes give 4 with one '=' pad. The result may contain '+' and '/'.
	/// </summary>
	private string GenerateRefreshToken() {
		var randomBytes = new byte[32];
		using (var rng = RandomNumberGenerator.Create()) {
			rng.GetBytes(randomBytes);
		}
		return Convert.ToBase64String(randomBytes);
	}

	/// <summary>
	/// Replaces whatever refresh token the record held, so each record has one live refresh token,
	/// and a new login makes the previous one unfindable. The whole object is saved, including any
	/// other fields changed on it earlier in the request. An empty token returns without saving.
	/// </summary>
	public async Task StoreRefreshToken(AuthCredentials authCredentials, string refreshToken) {
		if (string.IsNullOrEmpty(refreshToken))
			return;

		authCredentials.RefreshToken        = refreshToken;
		// Every store restarts the 30-day window and marks the token as used now.
		authCredentials.RefreshTokenExpiresUtc  = DateTime.UtcNow.AddDays(30); // 30 days
		authCredentials.RefreshTokenLastUsedUtc = DateTime.UtcNow;

		await _authCredentialsRepository.UpdateAsync(authCredentials);
	}

	/// <summary>
	/// Looks up the record holding this exact token and returns it without issuing new tokens,
	/// rotating, or updating RefreshTokenLastUsedUtc.
	/// </summary>
	public async Task<AuthCredentials> ValidateRefreshTokenAsync(string refreshToken) {
		if (string.IsNullOrEmpty(refreshToken))
			return null;

		var authCredentials = await _authCredentialsRepository.GetByRefreshTokenAsync(refreshToken);
		if (authCredentials == null)
			return null;

		// Check if refresh token has expired
		if (!authCredentials.RefreshTokenExpiresUtc.HasValue || authCredentials.RefreshTokenExpiresUtc < DateTime.UtcNow) {
			// Clear expired token
			authCredentials.RefreshToken       = null;
			// A missing or past expiry clears the token and saves, so a later call with the same
			// token finds no record at all.
			authCredentials.RefreshTokenExpiresUtc = null;
			await _authCredentialsRepository.UpdateAsync(authCredentials);
			return null;
		}

		return authCredentials;
	}

	[Obsolete("JWT no longer stores full permission list. Use GetPermissionHashForUser instead.")]
	private List<string> GetPermissionsForUser(DbObjectId contactId, PlatformRole role) {
		// DEPRECATED: JWT tokens should no longer contain full permission lists
		// Instead, use permission hash for quick client-side checks
		try {
			// Blocks on the async call. Any exception yields an empty list, the same result as
			// having no permissions.
			var task    = _permissionService.GetUserPermissionIdsAsync(contactId, role);
			return task.GetAwaiter().GetResult();
		}
		catch (Exception ex) {
			OeCore.LogError($"Failed to get permissions for contact {contactId}: {ex.Message}", ex);
			OeCore.LogError($"Permission system unavailable for contact {contactId}. Returning empty permissions.");
			return new List<string>();
		}
	}

	/// <summary>
	/// Get permission hash for quick client-side permission checks
	/// Frontend can use this hash to check if cached permissions are still valid
	/// If hash changes, frontend should refetch permissions from API
	/// </summary>
	private string GetPermissionHashForUser(DbObjectId contactId, PlatformRole role) {
		// The call blocks on the async service. Sorting makes the same set hash the same whatever
		// order the service returns. Example: ids b and a become the input "a,b". An empty set
		// still hashes, as SHA-256 of an empty string encoded in 44 Base64 characters, so only a
		// failure yields the empty string.
		try {
			// Get permission IDs and hash them for quick validation
			var permissions = _permissionService.GetUserPermissionIdsAsync(contactId, role)
				.GetAwaiter().GetResult().OrderBy(x => x).ToList();
			
			var hashInput = string.Join(",", permissions);
			using var sha256 = SHA256.Create();
			var hashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(hashInput));
			
			return Convert.ToBase64String(hashBytes);
		}
		catch (Exception ex) {
			OeCore.LogError($"Failed to compute permission hash for contact {contactId}: {ex.Message}", ex);
			return string.Empty; // Empty hash indicates no permissions or error
		}
	}

	/// <summary>
	/// Locked only when lockout is enabled, an end time is set, and that time is still ahead.
	/// Example: LockoutEnabled false with an end an hour away is not locked; an end one second in
	/// the past is not locked either.
	/// </summary>
	private bool IsAccountLockedOut(AuthCredentials? authCredentials) {
		return authCredentials.LockoutEnabled
		       && authCredentials.LockoutEndUtc.HasValue
		       && authCredentials.LockoutEndUtc.Value > DateTime.UtcNow;
	}

	private async Task RecordFailedLoginAttempt(AuthCredentials authCredentials) {
		// Passes the record id and the failure count as loaded; AuthenticateAsync raises its local
		// copy only after this call.
		await _authCredentialsRepository.RecordFailedLoginAttemptAsync(authCredentials.Id, authCredentials.AccessFailedCount);
	}

	private async Task RecordSuccessfulLogin(AuthCredentials authCredentials) {
		await _authCredentialsRepository.RecordSuccessfulLoginAsync(authCredentials.Id);
		// Keep the object in step with the store: StoreRefreshToken writes it back whole
		authCredentials.AccessFailedCount = 0;
		authCredentials.LastLoginUtc = DateTime.UtcNow;
		// One login is recorded per call, so the copy's count goes up by exactly one to match.
		authCredentials.LoginCount++;
	}

	private bool ValidateMerchantAccess(Contact contact, Merchant merchant, List<PlatformRole> roles) {
		// Any single role that grants access is enough. Example: roles CustomerContact and
		// SalesOperator, with an owner merchant that differs but an associated merchant that
		// matches, passes through SalesOperator. An empty list returns false, but every caller
		// here only calls with at least one role.
		return roles.Any(role => role switch {
			// Customer contacts belong to merchant through OwnerMerchantId
			PlatformRole.CustomerContact => contact.OwnerMerchantId == merchant.Id,
			// Platform staff can access merchants (both merchant employees and TorroZo staff)
			PlatformRole.MerchantOwner or PlatformRole.MerchantAdmin or
			PlatformRole.FinanceAdmin or PlatformRole.FinanceOperator or
			PlatformRole.WebsiteAdmin or PlatformRole.WebsiteOperator or
			PlatformRole.InventoryAdmin or PlatformRole.InventoryOperator or
			PlatformRole.MarketingAdmin or PlatformRole.MarketingOperator or
			PlatformRole.CustomerAdmin or PlatformRole.CustomerOperator or
			PlatformRole.SalesAdmin or PlatformRole.SalesOperator => 
				contact.AssociatedMerchantId == merchant.Id || 
				contact.AssociatedMerchantId == OeCore.Presets.Platform.PlatformMerchantId, // Platform admins/owners
			// Global roles have access to all merchants
			PlatformRole.SuperAdmin or PlatformRole.Admin or PlatformRole.Support => true,
			_ => false
		});
	}

	/// <summary>
	/// Create a new user/contact with authentication credentials
	/// </summary>
	public async Task<string?> CreateUserAsync(Contact contact, string password, Merchant? ownerMerchant){
		// Only credentials are created; the contact must already exist with its Id set. The return
		// is the contact id as a string, or null when a record already exists.
		if (await _authCredentialsRepository.GetByContactIdAsync(contact.Id) != null)
			return null; // one credentials record per contact: change a password with UpdatePasswordAsync
		// New accounts start with lockout enabled, so failed attempts can lock them, and with no
		// confirmations or two-factor.
		var authCredentials = new AuthCredentials {
			ContactId = contact.Id,
			PasswordHash = _passwordHasher.HashPassword(contact, password),
			SecurityStamp = Guid.NewGuid().ToString(),
			EmailConfirmed = false,
			PhoneNumberConfirmed = false,
			TwoFactorEnabled = false,
			LockoutEnabled = true,
			AccessFailedCount = 0,
			RequiresPasswordChange = false
		};

		await _authCredentialsRepository.CreateAsync(authCredentials);
		return contact.Id.ToString();
	}

	/// <summary>
	/// Unlock a user account (for admin or self-service unlock)
	/// </summary>
	public async Task<bool> UnlockAccountAsync(string email) {
		OeCore.LogInformation($"[UnlockAccount] Starting unlock for email: {email}");
		
		// Find contact by email
		var contact = await _contactService.GetContactByEmailAsync(email);
		// Lookup is by email only, unlike sign-in, which also accepts a username.
		if (contact == null) {
			OeCore.LogWarning($"[UnlockAccount] Contact not found for email: {email}");
			return false;
		}
		OeCore.LogInformation($"[UnlockAccount] Found contact ID: {contact.Id}");

		// Get auth credentials
		var authCredentials = await _authCredentialsRepository.GetByContactIdAsync(contact.Id);
		if (authCredentials == null) {
			OeCore.LogWarning($"[UnlockAccount] No auth credentials found for contact ID: {contact.Id}");
			return false;
		}
		
		var beforeUnlock = $"Before unlock - LockoutEnabled: {authCredentials.LockoutEnabled}, LockoutEndUtc: {authCredentials.LockoutEndUtc}, AccessFailedCount: {authCredentials.AccessFailedCount}";
		OeCore.LogInformation($"[UnlockAccount] {beforeUnlock}");

		// Unlock the account
		var unlocked = await _authCredentialsRepository.UnlockAccountAsync(authCredentials.Id);
		
		// The record is read again only to log its state after unlocking; the returned value is
		// the repository's own result.
		if (unlocked) {
			OeCore.LogInformation($"[UnlockAccount] Account successfully unlocked");
			// Verify the unlock
			var verifyCredentials = await _authCredentialsRepository.GetByContactIdAsync(contact.Id);
			var afterUnlock = $"Verification - LockoutEnabled: {verifyCredentials?.LockoutEnabled}, LockoutEndUtc: {verifyCredentials?.LockoutEndUtc}, AccessFailedCount: {verifyCredentials?.AccessFailedCount}";
			OeCore.LogInformation($"[UnlockAccount] {afterUnlock}");
		} else {
			OeCore.LogWarning($"[UnlockAccount] Failed to unlock account - no documents modified");
		}
		
		return unlocked;
	}

	/// <summary>
	/// Update password for existing user
	/// </summary>
	public async Task<bool> UpdatePasswordAsync(string contactId, string newPassword) {
		// The contact is needed because the hasher takes it as an argument. A missing credentials
		// record or contact returns false with nothing saved.
		var authCredentials = await _authCredentialsRepository.GetByContactIdAsync(new DbObjectId(contactId));
		if (authCredentials == null) {
			return false;
		}

		var contact = await _contactService.GetContactAsync(new DbObjectId(contactId));
		if (contact == null) {
			return false;
		}

		authCredentials.PasswordHash = _passwordHasher.HashPassword(contact, newPassword);
		authCredentials.SecurityStamp = Guid.NewGuid().ToString(); // Invalidate other sessions
		// Records when the password changed, and the next line clears any pending forced-change
		// flag.
		authCredentials.PasswordLastChangedUtc = DateTime.UtcNow;
		authCredentials.RequiresPasswordChange = false;

		await _authCredentialsRepository.UpdateAsync(authCredentials);
		return true;
	}

	#region Additional Public Methods for Controller Support

	/// <summary>
	/// Generate JWT token using configuration (used by MerchantService)
	/// </summary>
	public static string GenerateCustomJwtToken(Dictionary<string, object> claims, IConfiguration configuration) {
		// Static and independent of OeCore: it signs with TorroZo:Auth:JwtSecret from
		// configuration and throws InvalidOperationException when that is missing. It sets no
		// issuer or audience, so these tokens do not match what the instance builders produce.
		var tokenHandler = new JwtSecurityTokenHandler();
		var secretKey    = configuration["TorroZo:Auth:JwtSecret"] ?? throw new InvalidOperationException("TorroZo:Auth:JwtSecret is not configured");
		var key          = Encoding.UTF8.GetBytes(secretKey);

		// Every value becomes a string, with null as an empty string. Example: 42 is stored as
		// "42" and comes back from ValidateCustomJwtToken as that string.
		var claimsList = claims.Select(kvp => new Claim(kvp.Key, kvp.Value?.ToString() ?? "")).ToList();

		// An exp entry is read as Unix seconds and used as the expiry; a value Convert.ToInt64
		// cannot parse throws. Without exp, the token lasts one hour.
		var tokenDescriptor = new SecurityTokenDescriptor {
			Subject = new ClaimsIdentity(claimsList),
			Expires = claims.ContainsKey("exp") ? DateTimeOffset.FromUnixTimeSeconds(Convert.ToInt64(claims["exp"])).UtcDateTime : DateTime.UtcNow.AddHours(1),
			SigningCredentials = new SigningCredentials(new SymmetricSecurityKey(key), SecurityAlgorithms.HmacSha256Signature)
		};

		var token = tokenHandler.CreateToken(tokenDescriptor);
		return tokenHandler.WriteToken(token);
	}

	/// <summary>
	/// Validate custom JWT token and extract claims (used by MerchantService)
	/// </summary>
	public static Dictionary<string, object>? ValidateCustomJwtToken(string token, IConfiguration configuration) {
		// Any failure, including a bad signature, an expired token, malformed input or a missing
		// secret, returns null instead of throwing.
		try {
			var tokenHandler = new JwtSecurityTokenHandler();
			var secretKey    = configuration["TorroZo:Auth:JwtSecret"] ?? throw new InvalidOperationException("TorroZo:Auth:JwtSecret is not configured");
			var key          = Encoding.UTF8.GetBytes(secretKey);

			// Issuer and audience are not checked. Lifetime is checked by default, and with zero
			// clock skew a token is rejected the moment its exp passes.
			var validationParameters = new TokenValidationParameters {
				ValidateIssuerSigningKey = true,
				IssuerSigningKey = new SymmetricSecurityKey(key),
				ValidateIssuer = false,
				ValidateAudience = false,
				ClockSkew = TimeSpan.Zero
			};

			var principal = tokenHandler.ValidateToken(token, validationParameters, out var securityToken);
			var jwtToken = (JwtSecurityToken)securityToken;

			// Convert claims back to dictionary
			var result = new Dictionary<string, object>();
			// Claims come from the token itself, so keys are the names as written in the payload,
			// such as exp. A repeated claim type keeps its last value.
			foreach (var claim in jwtToken.Claims) {
				result[claim.Type] = claim.Value;
			}

			return result;
		}
		catch {
			return null;
		}
	}

	#endregion
}
