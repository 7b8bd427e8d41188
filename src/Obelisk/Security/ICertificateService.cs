using System.Security.Cryptography.X509Certificates;

namespace TorroZo.Services.Obelisk.Security;

/// <summary>
/// Service interface for managing SSL/TLS certificates
/// </summary>
public interface ICertificateService
{
    /// <summary>
    /// Loads SSL certificate from file path
    /// </summary>
    /// <param name="certificatePath">Path to the certificate file</param>
    /// <param name="privateKeyPath">Path to the private key file</param>
    /// <returns>Loaded X509 certificate</returns>
    Task<X509Certificate2?> LoadCertificateAsync(string certificatePath, string privateKeyPath);
    
    /// <summary>
    /// Loads SSL certificate from database
    /// </summary>
    /// <param name="domainName">Domain name for the certificate</param>
    /// <param name="certificateType">Type of certificate (SMTP, IMAP, etc.)</param>
    /// <returns>Loaded X509 certificate</returns>
    Task<X509Certificate2?> LoadCertificateFromDatabaseAsync(string domainName, string certificateType);
    
    /// <summary>
    /// Generates self-signed certificate for testing
    /// </summary>
    /// <param name="domainName">Domain name for the certificate</param>
    /// <param name="validityPeriod">Certificate validity period</param>
    /// <returns>Generated self-signed certificate</returns>
    Task<X509Certificate2?> GenerateSelfSignedCertificateAsync(string domainName, TimeSpan? validityPeriod = null);
    
    /// <summary>
    /// Gets SMTP SSL certificate
    /// </summary>
    /// <returns>SMTP SSL certificate</returns>
    Task<X509Certificate2?> GetSmtpCertificateAsync();
    
    /// <summary>
    /// Gets IMAP SSL certificate
    /// </summary>
    /// <returns>IMAP SSL certificate</returns>
    Task<X509Certificate2?> GetImapCertificateAsync();
    
    /// <summary>
    /// Gets CalDAV SSL certificate
    /// </summary>
    /// <returns>CalDAV SSL certificate</returns>
    Task<X509Certificate2?> GetCalDavCertificateAsync();
    
    /// <summary>
    /// Gets CardDAV SSL certificate
    /// </summary>
    /// <returns>CardDAV SSL certificate</returns>
    Task<X509Certificate2?> GetCardDavCertificateAsync();
    
    /// <summary>
    /// Validates certificate validity and expiration
    /// </summary>
    /// <param name="certificate">Certificate to validate</param>
    /// <param name="requirePrivateKey">False for certificates of others (client certificates, files without key)</param>
    /// <returns>True if certificate is valid</returns>
    Task<bool> ValidateCertificateAsync(X509Certificate2 certificate, bool requirePrivateKey = true);
    
    /// <summary>
    /// Checks if certificate is valid and not expired
    /// </summary>
    /// <param name="certificatePath">Path to the certificate file</param>
    /// <returns>True if certificate is valid</returns>
    Task<bool> IsCertificateValidAsync(string certificatePath);
}
