using TorroZo.Data;

namespace TorroZo.Common.Obelisk.Email;

/// <summary>
/// A stored e-mail of a mailbox folder; its id is a number (the IMAP UID)
/// </summary>
[DbSequentialId]
public class EmailMessage : BaseEntity
{
    public DbObjectId? MailboxId { get; set; }
    public DbObjectId? FolderId { get; set; }
    public string MessageId { get; set; } = string.Empty;
    public string? InReplyTo { get; set; }
    public string References { get; set; } = string.Empty;
    public string Subject { get; set; } = string.Empty;
    public string FromAddress { get; set; } = string.Empty;
    public string? FromName { get; set; }
    /// <summary>Addresses joined with ";"</summary>
    public string ToAddresses { get; set; } = string.Empty;
    public string CcAddresses { get; set; } = string.Empty;
    public string BccAddresses { get; set; } = string.Empty;
    public string? BodyText { get; set; }
    public string? BodyHtml { get; set; }
    public bool IsHtml { get; set; }
    /// <summary>The raw header block</summary>
    public string Headers { get; set; } = string.Empty;
    public int Size { get; set; }
    public DateTime ReceivedDate { get; set; }
    public DateTime CreatedDate { get; set; }
    public DateTime ModifiedDate { get; set; }
    public DateTime? DeletedDate { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public bool IsRead { get; set; }
    public bool IsDeleted { get; set; }
    public bool IsSpam { get; set; }
    public bool IsQuarantined { get; set; }
    public List<EmailRecipient> Recipients { get; set; } = new();
    public List<EmailAttachment> Attachments { get; set; } = new();
    public List<EmailFlag>? Flags { get; set; }

    /// <summary>The text body, else the HTML body (not stored)</summary>
    [MongoDB.Bson.Serialization.Attributes.BsonIgnore]
    public string? Body => BodyText ?? BodyHtml;

    /// <summary>The date the message was received (not stored)</summary>
    [MongoDB.Bson.Serialization.Attributes.BsonIgnore]
    public DateTime Date => ReceivedDate;
}
