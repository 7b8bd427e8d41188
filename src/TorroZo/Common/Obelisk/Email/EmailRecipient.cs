/*
 * Stores one recipient address of a stored message, marked as To, Cc or Bcc.
 */
using TorroZo.Data;

namespace TorroZo.Common.Obelisk.Email;

[DbSequentialId]
public class EmailRecipient : BaseEntity
{
    public DbObjectId EmailMessageId { get; set; }
    public string EmailAddress { get; set; } = string.Empty;
    public RecipientType RecipientType { get; set; }
}
