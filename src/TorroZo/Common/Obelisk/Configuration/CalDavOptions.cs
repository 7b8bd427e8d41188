namespace TorroZo.Common.Obelisk.Configuration;

/// <summary>
/// The CalDAV server's settings
/// </summary>
public class CalDavOptions
{
    public string HostName { get; set; } = "localhost";
    public string TlsCertificatePath { get; set; } = string.Empty;
    public string TlsPrivateKeyPath { get; set; } = string.Empty;
}
