namespace TorroZo.Common.Obelisk.Storage;

/// <summary>
/// Where and how attachments are stored in S3 (configuration section "MailServer:S3Storage")
/// </summary>
public class S3StorageOptions
{
    public string BucketName { get; set; } = string.Empty;
    public string AttachmentPathPrefix { get; set; } = "attachments";
    public bool EnableEncryption { get; set; }
    public string? EncryptionKey { get; set; }
    public long MaxFileSize { get; set; } = 25 * 1024 * 1024;
    public List<string> AllowedFileTypes { get; set; } = new();
    public List<string> BlockedFileTypes { get; set; } = new();
}
