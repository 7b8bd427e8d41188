/*
 * A plain mutable record of one IP, sender and recipient, with first-seen time and attempt count.
 */
namespace TorroZo.Services.Obelisk.Security;

internal class GreylistEntry
{
    public string IpAddress { get; set; } = string.Empty;
    public string SenderEmail { get; set; }
    public string RecipientEmail { get; set; }
    public DateTime FirstSeenAt { get; set; }
    public int AttemptCount { get; set; }
}
