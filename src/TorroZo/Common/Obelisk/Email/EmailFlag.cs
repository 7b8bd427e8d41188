using TorroZo.Data;

namespace TorroZo.Common.Obelisk.Email;

/// <summary>
/// A flag of a message: stored on its own (EmailMessageId + Flag, or EmailId + FlagName) or held in the message (Name + Value)
/// </summary>
[DbSequentialId]
public class EmailFlag : BaseEntity
{
    public DbObjectId EmailMessageId { get; set; }
    public string Flag { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    public DbObjectId EmailId { get; set; }
    public string FlagName { get; set; } = string.Empty;
    public DateTime FlaggedDate { get; set; }
    public string Name { get; set; } = string.Empty;
    public bool Value { get; set; }
    public bool IsSystemFlag { get; set; }
}
