using TorroZo.Data;

namespace TorroZo.Common.Obelisk.Email;

/// <summary>
/// An attachment of a message; its content lies in S3 under S3Key
/// </summary>
[DbSequentialId]
public class EmailAttachment : BaseEntity
{
    public DbObjectId EmailMessageId { get; set; }
    public string FileName { get; set; } = string.Empty;
    public string ContentType { get; set; } = string.Empty;
    public int Size { get; set; }
    public DateTime CreatedAt { get; set; }
    public string? S3Key { get; set; }
    public string? S3Bucket { get; set; }
    public string? Checksum { get; set; }
    public string? EncryptionKey { get; set; }

    /// <summary>The decoded content taken from the MIME part, until it is stored in S3</summary>
    [MongoDB.Bson.Serialization.Attributes.BsonIgnore]
    public byte[]? Content { get; set; }

    [MongoDB.Bson.Serialization.Attributes.BsonIgnore]
    public DateTime CreatedDate
    {
        get => CreatedAt;
        set => CreatedAt = value;
    }
}
