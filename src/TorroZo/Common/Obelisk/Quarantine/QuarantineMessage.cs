using TorroZo.Data;

namespace TorroZo.Common.Obelisk.Quarantine;

/// <summary>
/// A message held in quarantine for its owner until released, deleted or expired
/// </summary>
[DbCollection("quarantine_messages")]
[DbSequentialId]
public class QuarantineMessage : BaseEntity
{
    public DbObjectId EmailMessageId { get; set; }
    /// <summary>Owner of the mailbox the message was delivered to</summary>
    public DbObjectId? UserId { get; set; }
    public string Reason { get; set; } = string.Empty;
    public string EmailSubject { get; set; } = string.Empty;
    public string EmailFromAddress { get; set; } = string.Empty;
    public DateTime QuarantinedAt { get; set; }
    public DateTime ExpiresAt { get; set; }
    public bool IsActive { get; set; }
}
