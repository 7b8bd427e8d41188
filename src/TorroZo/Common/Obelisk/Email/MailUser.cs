using TorroZo.Data;

namespace TorroZo.Common.Obelisk.Email;

/// <summary>
/// A user of the mail server; numeric ids like the mail records (Mailbox.UserId holds one)
/// </summary>
[DbSequentialId]
public class MailUser : BaseEntity
{
    public string Username { get; set; } = string.Empty;
    public string PasswordHash { get; set; } = string.Empty;
    public bool IsActive { get; set; }
    public bool IsAdmin { get; set; }
    public List<string> Roles { get; set; } = new();
    public DateTime? AccountLockedUntil { get; set; }
    public int FailedLoginAttempts { get; set; }
    public DateTime? LastLoginAt { get; set; }
}
