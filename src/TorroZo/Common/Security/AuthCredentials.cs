/*
 * Persists one contact's sign-in record, linked by ContactId. Every field is a plain property, so
 * the rules for lockout, token expiry, verification and permission overrides live in the code that
 * reads and writes this record.
 */
using TorroZo.Data;

namespace TorroZo.Common.Security;

/// <summary>
/// A contact's sign-in secrets and state: password, lockout, refresh token, 2FA, verification, trusted devices and
/// per-user permission grants
/// </summary>
[DbCollection("auth_credentials")]
public class AuthCredentials : BaseEntity
{
    public DbObjectId ContactId { get; set; }
    public string? PasswordHash { get; set; }
    public string? SecurityStamp { get; set; }
    public DateTime? PasswordLastChangedUtc { get; set; }
    public bool RequiresPasswordChange { get; set; }
    public bool EmailConfirmed { get; set; }
    public bool PhoneNumberConfirmed { get; set; }
    public bool TwoFactorEnabled { get; set; }
    public bool LockoutEnabled { get; set; }
    /// <summary>
    /// LockoutEnabled, LockoutEndUtc and AccessFailedCount together describe the lockout state; a
    /// null end time means no lockout end is set.
    /// </summary>
    public DateTime? LockoutEndUtc { get; set; }
    public int AccessFailedCount { get; set; }
    public DateTime? LastLoginUtc { get; set; }
    public int LoginCount { get; set; }
    /// <summary>
    /// The refresh token is stored together with its expiry and last-use times, so replacing it
    /// means updating those fields as well.
    /// </summary>
    public string? RefreshToken { get; set; }
    public DateTime? RefreshTokenExpiresUtc { get; set; }
    public DateTime? RefreshTokenLastUsedUtc { get; set; }
    public string? EmailVerificationToken { get; set; }
    public DateTime? EmailVerificationExpiresUtc { get; set; }
    public string? TotpSecretKey { get; set; }
    public List<string>? BackupCodes { get; set; }
    public List<TrustedDevice>? TrustedDevices { get; set; }
    /// <summary>
    /// The granted and revoked lists are separate and nullable, so each can be null as well as
    /// empty, and readers have to handle both cases.
    /// </summary>
    public List<DbObjectId>? GrantedPermissionIds { get; set; }
    public List<DbObjectId>? RevokedPermissionIds { get; set; }
    public DateTime? PermissionsLastModifiedUtc { get; set; }
}
