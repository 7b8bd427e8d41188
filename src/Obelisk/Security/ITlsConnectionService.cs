using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;

namespace TorroZo.Services.Obelisk.Security;

/// <summary>
/// Service interface for managing TLS/SSL connections in SMTP sessions.
/// Provides STARTTLS capability and secure connection upgrade functionality.
/// </summary>
public interface ITlsConnectionService
{
    /// <summary>
    /// Upgrades an existing connection to TLS/SSL
    /// </summary>
    /// <param name="networkStream">The network stream to upgrade</param>
    /// <param name="serverCertificate">Server certificate for TLS</param>
    /// <param name="targetHost">Target host name for certificate validation</param>
    /// <returns>SslStream if upgrade successful</returns>
    Task<SslStream> UpgradeToTlsAsync(NetworkStream networkStream,
        X509Certificate2 serverCertificate,
        string targetHost = null);

    /// <summary>
    /// Creates a new SSL stream for secure communication
    /// </summary>
    /// <param name="tcpClient">TCP client connection</param>
    /// <param name="serverCertificate">Server certificate</param>
    /// <param name="targetHost">Target host name</param>
    /// <returns>Secure SSL stream</returns>
    Task<SslStream> CreateSecureTcpConnectionAsync(TcpClient tcpClient,
        X509Certificate2 serverCertificate,
        string targetHost = null);

    /// <summary>
    /// Validates client certificate if provided during TLS handshake
    /// </summary>
    /// <param name="certificate">Client certificate</param>
    /// <param name="chain">Certificate chain</param>
    /// <param name="sslPolicyErrors">SSL policy errors</param>
    /// <returns>Validation result</returns>
    Task<bool> ValidateClientCertificateAsync(X509Certificate certificate,
        X509Chain chain,
        SslPolicyErrors sslPolicyErrors);

    /// <summary>
    /// Gets supported SSL/TLS protocols
    /// </summary>
    /// <returns>Array of supported protocols</returns>
    SslProtocols GetSupportedSslProtocols();
}
