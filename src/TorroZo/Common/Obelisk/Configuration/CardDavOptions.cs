namespace TorroZo.Common.Obelisk.Configuration;

/// <summary>
/// The CardDAV server's settings
/// </summary>
public class CardDavOptions
{
    public string HostName { get; set; } = "localhost";
    public string TlsCertificatePath { get; set; } = string.Empty;
    public string TlsPrivateKeyPath { get; set; } = string.Empty;
}
