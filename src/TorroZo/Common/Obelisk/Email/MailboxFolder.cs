using TorroZo.Data;

namespace TorroZo.Common.Obelisk.Email;

/// <summary>
/// A folder of a mailbox, known by its path (FolderName is kept equal to Name)
/// </summary>
[DbSequentialId]
public class MailboxFolder : BaseEntity
{
    public DbObjectId? MailboxId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string FolderName { get; set; } = string.Empty;
    public string Path { get; set; } = string.Empty;
    public string? ParentPath { get; set; }
    public bool IsActive { get; set; }
    public bool IsSubscribed { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
