/*
 * Settings for the IMAP and SMTP listeners and for connection security, with a default for every
 * value. Each listener carries its own host name and TLS certificate and key paths, and IMAP and
 * security each keep a separate rate-limit window.
 */
namespace TorroZo.Common.Obelisk.Configuration;

/// <summary>
/// The mail server's settings (configuration section "MailServer")
/// </summary>
public class MailServerOptions
{
    public ImapOptions Imap { get; set; } = new();
    public SmtpOptions Smtp { get; set; } = new();
    public SecurityOptions Security { get; set; } = new();

    public class ImapOptions
    {
        /// <summary>
        /// IMAP is off by default; 143 (plain) and 993 (implicit TLS) are the standard IMAP ports.
        /// </summary>
        public bool Enabled { get; set; }
        public int Port { get; set; } = 143;
        public int SecurePort { get; set; } = 993;
        public bool EnableTls { get; set; }
        public bool RequireAuthentication { get; set; } = true;
        /// <summary>
        /// By default a client gets 100 requests per one-minute window.
        /// </summary>
        public int RateLimitMaxRequests { get; set; } = 100;
        public TimeSpan RateLimitWindow { get; set; } = TimeSpan.FromMinutes(1);
        public string HostName { get; set; } = "localhost";
        public string TlsCertificatePath { get; set; } = string.Empty;
        public string TlsPrivateKeyPath { get; set; } = string.Empty;
    }

    public class SmtpOptions
    {
        /// <summary>
        /// Relaying is off by default.
        /// </summary>
        public bool AllowRelay { get; set; }
        /// <summary>
        /// 25 * 1024 * 1024 = 26,214,400 bytes, which is 25 MiB.
        /// </summary>
        public int MaxMessageSize { get; set; } = 25 * 1024 * 1024;
        public int MaxRecipients { get; set; } = 100;
        public string DefaultFromAddress { get; set; } = string.Empty;
        public string Host { get; set; } = "localhost";
        /// <summary>
        /// 25 is the standard SMTP port.
        /// </summary>
        public int Port { get; set; } = 25;
        public bool UseSsl { get; set; }
        public string Username { get; set; } = string.Empty;
        public string HostName { get; set; } = "localhost";
        public string TlsCertificatePath { get; set; } = string.Empty;
        public string TlsPrivateKeyPath { get; set; } = string.Empty;
    }

    public class SecurityOptions
    {
        public bool EnableRateLimiting { get; set; } = true;
        public TimeSpan RateLimitWindow { get; set; } = TimeSpan.FromMinutes(1);
        /// <summary>
        /// By default at most 50 connections are allowed from one IP.
        /// </summary>
        public int MaxConnectionsPerIp { get; set; } = 50;
        /// <summary>The share of the quota (percent) a mailbox may fill</summary>
        public double MailboxQuotaLimit { get; set; } = 100;
        /// <summary>
        /// By default the IP whitelist is off and the blacklist is on, and both lists start empty.
        /// </summary>
        public bool EnableIpWhitelist { get; set; }
        public bool EnableIpBlacklist { get; set; } = true;
        public bool EnableGreylisting { get; set; }
        public List<string> WhitelistedIps { get; set; } = new();
        public List<string> BlacklistedIps { get; set; } = new();
        /// <summary>
        /// Greylisting is off by default; when it is on, the delay defaults to five minutes.
        /// </summary>
        public TimeSpan GreylistDelay { get; set; } = TimeSpan.FromMinutes(5);
    }
}
