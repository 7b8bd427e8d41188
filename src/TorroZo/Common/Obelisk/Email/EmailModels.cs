namespace TorroZo.Common.Obelisk.Email;

public enum RecipientType
{
    To,
    Cc,
    Bcc
}

/// <summary>The IMAP system flags</summary>
public static class EmailFlags
{
    public const string Seen = "\\Seen";
    public const string Deleted = "\\Deleted";
}

/// <summary>The SMTP connection a message is sent through</summary>
public class SmtpConnectionInfo
{
    public string Host { get; set; } = string.Empty;
    public int Port { get; set; }
    public bool UseSsl { get; set; }
    public bool IsAuthenticated { get; set; }
    public string? Username { get; set; }
}
