namespace TorroZo.Common.Security;

/// <summary>A device a contact chose to trust for 2FA; the token is kept hashed</summary>
public class TrustedDevice
{
    public string DeviceToken { get; set; } = string.Empty;
    public string DeviceFingerprint { get; set; } = string.Empty;
    public string? DeviceName { get; set; }
    public string? UserAgent { get; set; }
    public string? IpAddress { get; set; }
    public DateTime CreatedOnUtc { get; set; }
    public DateTime LastUsedUtc { get; set; }
    public DateTime ExpiresUtc { get; set; }
}

/// <summary>Thrown by a password sign-in that needs the second factor; Data carries the contact and merchant</summary>
public class TwoFactorRequiredException : Exception
{
    public TwoFactorRequiredException(string message) : base(message)
    {
    }
}

public enum PermissionProtectionLevel
{
    Public,
    System
}

public enum PermissionAuditAction
{
    PermissionGranted,
    PermissionRevoked,
    PermissionsReset,
    RoleChanged,
    BulkPermissionUpdate
}

public enum StaffImpersonationAccessLevel
{
    None,
    ReadOnly,
    Full
}
