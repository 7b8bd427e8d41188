namespace TorroZo.Common.Obelisk.AntiSpam;

/// <summary>Kind of a message as the spam checks and the users' feedback see it</summary>
public enum SpamType
{
    None,
    Unknown,
    Legitimate,
    Spam,
    Phishing,
    Marketing,
    NotSpam,
    Junk,
    Unclassified
}
