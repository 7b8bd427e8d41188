/*
 * Holds a mailbox row with its quota and usage in bytes, plus read-only aliases of those two
 * values that are not stored.
 */
using TorroZo.Data;

namespace TorroZo.Common.Obelisk.Email;

/// <summary>
/// A user's mailbox: its address and its quota in bytes
/// </summary>
[DbSequentialId]
public class Mailbox : BaseEntity
{
    public DbObjectId? UserId { get; set; }
    public string EmailAddress { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public bool IsActive { get; set; }
    public long QuotaSize { get; set; }
    public long UsedSize { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }

    /// <summary>
    /// QuotaLimit and MaxMailboxSize both return QuotaSize and are not stored, so changing the
    /// quota means setting QuotaSize.
    /// </summary>
    [MongoDB.Bson.Serialization.Attributes.BsonIgnore]
    public long QuotaLimit => QuotaSize;

    [MongoDB.Bson.Serialization.Attributes.BsonIgnore]
    public long MaxMailboxSize => QuotaSize;

    /// <summary>
    /// Mirrors UsedSize and is not stored.
    /// </summary>
    [MongoDB.Bson.Serialization.Attributes.BsonIgnore]
    public long UsedQuota => UsedSize;
}
