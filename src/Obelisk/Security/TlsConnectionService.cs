/*
 * Runs the server side of a TLS handshake over an accepted TCP connection and wraps the result for
 * later use. CreateSecureTcpConnectionAsync takes the client's NetworkStream and hands it to
 * UpgradeToTlsAsync, which wraps it in an SslStream and authenticates with the given server
 * certificate, limited to the protocols from GetSupportedSslProtocols. During the handshake,
 * SslStream calls ValidateClientCertificateCallback, which runs ValidateClientCertificateAsync:
 * the certificate service checks the certificate, then any SSL policy errors reject it. Failures
 * are logged and returned as null instead of being thrown. SecureConnectionWrapper pairs a
 * TcpClient with either a plain or a TLS stream and exposes its endpoints and negotiated TLS
 * details.
 */
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Logging;

namespace TorroZo.Services.Obelisk.Security;

/// <summary>
/// Service for handling TLS connections
/// </summary>
public class TlsConnectionService : ITlsConnectionService
{
    private readonly ICertificateService _certificateService;
    private readonly ILogger<TlsConnectionService> _logger;

    public TlsConnectionService(ICertificateService certificateService, ILogger<TlsConnectionService> logger)
    {
        _certificateService = certificateService;
        _logger = logger;
    }

    /// <summary>
    /// Upgrade an existing TCP connection to TLS
    /// </summary>
    public async Task<SslStream?> UpgradeToTlsAsync(
        NetworkStream networkStream,
        X509Certificate2 serverCertificate,
        string? targetHost = null)
    {
        try
        {
            _logger.LogDebug("Upgrading connection to TLS for target host: {TargetHost}", targetHost ?? "unknown");

            // With leaveInnerStreamOpen set to false, disposing the returned SslStream also
            // disposes the NetworkStream beneath it.
            var sslStream = new SslStream(
                networkStream,
                leaveInnerStreamOpen: false,
                userCertificateValidationCallback: ValidateClientCertificateCallback);

            var protocols = GetSupportedSslProtocols();

            // targetHost is used only in the log line; the server is authenticated by
            // serverCertificate alone.
            await sslStream.AuthenticateAsServerAsync(
                serverCertificate,
                clientCertificateRequired: false, // Client certificates are optional
                enabledSslProtocols: protocols,
                checkCertificateRevocation: false); // checked offline by ValidateCertificateAsync in the callback

            _logger.LogInformation("TLS handshake completed successfully. Protocol: {Protocol}, Cipher: {Cipher}",
                sslStream.SslProtocol, sslStream.CipherAlgorithm);

            return sslStream;
        }
        catch (AuthenticationException ex)
        {
            _logger.LogError(ex, "TLS authentication failed during connection upgrade");
            // Callers must check for null, because a failed handshake is reported by the return
            // value and not by an exception.
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to upgrade connection to TLS");
            return null;
        }
    }

    /// <summary>
    /// Create a secure TCP connection with TLS
    /// </summary>
    public async Task<SslStream?> CreateSecureTcpConnectionAsync(
        TcpClient tcpClient,
        X509Certificate2 serverCertificate,
        string? targetHost = null)
    {
        try
        {
            // GetStream throws if the client is not connected; the catch below turns that into a
            // null result.
            var networkStream = tcpClient.GetStream();
            return await UpgradeToTlsAsync(networkStream, serverCertificate, targetHost);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to create secure TCP connection");
            return null;
        }
    }

    /// <summary>
    /// Validate a client certificate
    /// </summary>
    public async Task<bool> ValidateClientCertificateAsync(X509Certificate? certificate, X509Chain? chain, SslPolicyErrors sslPolicyErrors)
    {
        // A null certificate means the client sent none, which matches clientCertificateRequired
        // being false in the handshake.
        if (certificate == null)
        {
            _logger.LogDebug("No client certificate provided");
            return true; // Allow connections without client certificates
        }

        try
        {
            // The certificate is wrapped as an X509Certificate2 so its Subject can be logged and
            // it can be passed to the certificate service.
            var clientCert = new X509Certificate2(certificate);
            
            // Validate certificate chain; a peer's certificate comes without its private key
            if (!await _certificateService.ValidateCertificateAsync(clientCert, requirePrivateKey: false))
            {
                _logger.LogWarning("Client certificate validation failed: {Subject}", clientCert.Subject);
                return false;
            }

            // Check for SSL policy errors
            if (sslPolicyErrors != SslPolicyErrors.None)
            {
                _logger.LogWarning("SSL policy errors for client certificate {Subject}: {Errors}",
                    clientCert.Subject, sslPolicyErrors);
                
                return false;
            }

            _logger.LogInformation("Client certificate validated successfully: {Subject}", clientCert.Subject);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error validating client certificate");
            // Any exception during validation rejects the certificate instead of failing the
            // handshake with that exception.
            return false;
        }
    }

    /// <summary>
    /// Get supported SSL/TLS protocols
    /// </summary>
    public SslProtocols GetSupportedSslProtocols()
    {
        // Only TLS 1.2 and 1.3 are enabled, so a client offering only TLS 1.1 fails the handshake,
        // and UpgradeToTlsAsync returns null.
        return SslProtocols.Tls12 | SslProtocols.Tls13;
    }

    /// <summary>
    /// Certificate validation callback for client certificates
    /// </summary>
    private bool ValidateClientCertificateCallback(
        object sender,
        X509Certificate? certificate,
        X509Chain? chain,
        SslPolicyErrors sslPolicyErrors)
    {
        // SslStream's validation callback is synchronous, so the async check is waited on here,
        // and the handshake stays blocked until it completes.
        return ValidateClientCertificateAsync(certificate, chain, sslPolicyErrors).GetAwaiter().GetResult();
    }
}

/// <summary>
/// Wrapper for secure connection management
/// </summary>
public class SecureConnectionWrapper : IDisposable
{
    private readonly TcpClient _tcpClient;
    private readonly NetworkStream? _networkStream;
    private readonly SslStream? _sslStream;
    /// <summary>
    /// Set by whichever constructor ran; each constructor fills only the stream field that matches
    /// its flag.
    /// </summary>
    private readonly bool _isSecure;

    public SecureConnectionWrapper(TcpClient tcpClient, NetworkStream networkStream)
    {
        _tcpClient = tcpClient;
        _networkStream = networkStream;
        _isSecure = false;
    }

    public SecureConnectionWrapper(TcpClient tcpClient, SslStream sslStream)
    {
        _tcpClient = tcpClient;
        _sslStream = sslStream;
        _isSecure = true;
    }

    public Stream GetStream()
    {
        // The null-forgiving operators rely on the constructors: the secure one sets _sslStream
        // and the plain one sets _networkStream.
        return _isSecure ? _sslStream! : _networkStream!;
    }

    public bool IsSecure => _isSecure;
    public bool IsConnected => _tcpClient.Connected;
    public string? RemoteEndpoint => _tcpClient.Client.RemoteEndPoint?.ToString();
    public string? LocalEndpoint => _tcpClient.Client.LocalEndPoint?.ToString();
    
    /// <summary>
    /// These three return null for plain connections because _sslStream is never set.
    /// </summary>
    public SslProtocols? SslProtocol => _sslStream?.SslProtocol;
    public CipherAlgorithmType? CipherAlgorithm => _sslStream?.CipherAlgorithm;
    public int? KeyExchangeStrength => _sslStream?.KeyExchangeStrength;

    public void Close()
    {
        try
        {
            // Layers are closed from the outermost inward: TLS first, then the raw stream, then
            // the socket.
            _sslStream?.Close();
            _networkStream?.Close();
            _tcpClient.Close();
        }
        catch (Exception)
        {
            // Ignore close errors
        }
    }

    public void Dispose()
    {
        // Unlike Close, Dispose does not catch exceptions, so an error from an earlier step is
        // passed to the caller.
        _sslStream?.Dispose();
        _networkStream?.Dispose();
        _tcpClient?.Dispose();
    }
}
