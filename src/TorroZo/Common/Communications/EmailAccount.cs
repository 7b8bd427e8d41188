namespace TorroZo.Common.Communications;

/// <summary>
/// A mailbox of a merchant, optionally of one of its users: hosted by TorroZo (PasswordHash) or the owner's own server
/// (ImapConfig/SmtpConfig). Quotas are in MB. A deleted account is kept with IsDeleted set and no longer read
/// </summary>
[DbCollection("communications_email_accounts")]
public class EmailAccount : BaseEntity
{
    public DbObjectId OwnerMerchantId { get; set; }
    public DbObjectId? UserId { get; set; }
    public string Email { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public EmailAccountType AccountType { get; set; }
    public string? PasswordHash { get; set; }
    public long QuotaTotal { get; set; }
    public long QuotaUsed { get; set; }
    public bool AutoResponder { get; set; }
    public string? AutoResponderMessage { get; set; }
    public bool SpamFilter { get; set; }
    public bool IsActive { get; set; }
    public bool IsVerified { get; set; }
    public EmailImapConfig? ImapConfig { get; set; }
    public EmailSmtpConfig? SmtpConfig { get; set; }
    public DateTime? LastSyncUtc { get; set; }
    public bool IsDeleted { get; set; }
}
