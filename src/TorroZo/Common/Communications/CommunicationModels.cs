namespace TorroZo.Common.Communications;

/// <summary>The area of the business a notification is about</summary>
public enum NotificationChannel
{
    System,
    Orders,
    Messages,
    Marketing,
    Security
}

public enum NotificationPriority
{
    Low,
    Medium,
    High,
    Urgent
}

/// <summary>Where a notification is to be shown</summary>
public enum NotificationPlatform
{
    All,
    Web,
    Mobile
}

/// <summary>Who hosts the mailbox: TorroZo itself, or the owner's own server reached over IMAP/SMTP</summary>
public enum EmailAccountType
{
    TorroZo,
    Imap
}

/// <summary>What the client does when the notification is opened</summary>
public class NotificationAction
{
}

public class NotificationCollection : List<Notification>
{
}

/// <summary>Incoming mail server of an IMAP-connected account; the password is stored AES-encrypted</summary>
public class EmailImapConfig
{
    public string Host { get; set; } = string.Empty;
    public int Port { get; set; }
    public string Username { get; set; } = string.Empty;
    public string PasswordEncrypted { get; set; } = string.Empty;
    public bool UseSsl { get; set; }
}

/// <summary>Outgoing mail server of an IMAP-connected account; the password is stored AES-encrypted</summary>
public class EmailSmtpConfig
{
    public string Host { get; set; } = string.Empty;
    public int Port { get; set; }
    public string Username { get; set; } = string.Empty;
    public string PasswordEncrypted { get; set; } = string.Empty;
    public bool UseTls { get; set; }
}

public class EmailAccountCollection : List<EmailAccount>
{
}
