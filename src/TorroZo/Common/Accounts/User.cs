using TorroZo.Data;

namespace TorroZo.Common.Accounts;

/// <summary>
/// A user of the legacy generation (its sign-in columns as the former identity store kept them)
/// </summary>
[DbCollection("users")]
public class User : BaseEntity
{
    public long LegacyId { get; set; }
    public long OwnerAccountId { get; set; }
    public long SalesChannelId { get; set; }
    public string Username { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string? PasswordHash { get; set; }
    public bool EmailConfirmed { get; set; }
    public bool PhoneNumberConfirmed { get; set; }
    public bool TwoFactorEnabled { get; set; }
    public bool LockoutEnabled { get; set; }
    public DateTime? LockoutEndDateUtc { get; set; }
    public int AccessFailedCount { get; set; }
    public string? AssociatedContactFirstName { get; set; }
    public string? AssociatedContactLastName { get; set; }
}
