/*
 * Supplies X.509 certificates for the SMTP, IMAP, CalDAV and CardDAV endpoints from three sources
 * in a fixed order: an active record in a MongoDB collection, then a certificate/key file pair on
 * disk, then a freshly generated self-signed certificate. Each certificate loaded from the
 * database or from files goes through ValidateCertificateAsync before it is returned. Only
 * file-loaded certificates are kept, in a dictionary keyed by the path pair and guarded by a
 * one-slot semaphore. That cache holds the certificates until Dispose, which also disposes the
 * semaphore.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MongoDB.Driver;
using TorroZo.Common.Obelisk.Configuration;
using TorroZo.Data.Repositories;

namespace TorroZo.Services.Obelisk.Security;

public class CertificateService : ICertificateService
{
    /// <summary>
    /// Options are read once through .Value in the constructor, so host names and paths are fixed
    /// for the service's lifetime.
    /// </summary>
    private readonly MailServerOptions _mailServerOptions;
    private readonly CalDavOptions _calDavOptions;
    private readonly CardDavOptions _cardDavOptions;
    private readonly ILogger<CertificateService> _logger;
    private readonly DbCentre _dbCentre;
    /// <summary>
    /// Holds only certificates loaded from files by LoadCertificateAsync. The same instance is
    /// handed to every caller that hits the cache, and Dispose disposes it.
    /// </summary>
    private readonly Dictionary<string, X509Certificate2> _certificateCache = new();
    /// <summary>
    /// A single-count semaphore that serialises every read and write of the dictionary, because
    /// Dictionary is not safe for concurrent use. It is released during file I/O so slow loads
    /// don't block other callers.
    /// </summary>
    private readonly SemaphoreSlim _cacheLock = new(1, 1);

    public CertificateService(IOptions<MailServerOptions> mailServerOptions, IOptions<CalDavOptions> calDavOptions,
        IOptions<CardDavOptions> cardDavOptions, ILogger<CertificateService> logger, DbCentre dbCentre)
    {
        _mailServerOptions = mailServerOptions.Value;
        _calDavOptions = calDavOptions.Value;
        _cardDavOptions = cardDavOptions.Value;
        _logger = logger;
        _dbCentre = dbCentre;
    }

    /// <summary>
    /// Returns null on empty paths, missing files, load errors or a failed validation, and never
    /// throws for these.
    /// </summary>
    public async Task<X509Certificate2?> LoadCertificateAsync(string certificatePath, string privateKeyPath)
    {
        if (string.IsNullOrEmpty(certificatePath) || string.IsNullOrEmpty(privateKeyPath))
        {
            _logger.LogWarning("Certificate or private key path is empty");
            return null;
        }

        // The key joins both paths, so the same certificate with a different key file is cached
        // separately. For example "/etc/c.pem" and "/etc/k.pem" give "/etc/c.pem|/etc/k.pem".
        var cacheKey = $"{certificatePath}|{privateKeyPath}";

        await _cacheLock.WaitAsync();
        try
        {
            // Check cache first
            if (_certificateCache.TryGetValue(cacheKey, out var cachedCertificate))
            {
                // Verify cached certificate is still valid
                if (cachedCertificate.NotAfter > DateTime.Now.AddDays(1)) // Check if expiring soon
                {
                    return cachedCertificate;
                }

                // Remove expired or expiring certificate from cache
                _certificateCache.Remove(cacheKey);
                _logger.LogWarning("Certificate expired or expiring soon, removing from cache: {CertPath}",
                    certificatePath);
            }
        }
        finally
        {
            _cacheLock.Release();
        }

        // Everything from here runs outside the lock, so two concurrent callers can both miss the
        // cache and both read the files.
        try
        {
            // Check if files exist
            if (!File.Exists(certificatePath))
            {
                _logger.LogError("Certificate file not found: {CertPath}", certificatePath);
                return null;
            }

            if (!File.Exists(privateKeyPath))
            {
                _logger.LogError("Private key file not found: {KeyPath}", privateKeyPath);
                return null;
            }

            X509Certificate2 certificate;

            // Try PFX format first
            try
            {
                // Tries the file as PKCS#12 with an empty password. If it loads but carries no
                // private key, the two files are read again as a PEM certificate and a PEM key.
                certificate = new X509Certificate2(certificatePath, "", X509KeyStorageFlags.Exportable);

                // If we have a separate private key, try to load it
                if (!certificate.HasPrivateKey)
                {
                    certificate.Dispose();

                    // Load certificate from PEM and key separately
                    var certText = await File.ReadAllTextAsync(certificatePath);
                    var keyText = await File.ReadAllTextAsync(privateKeyPath);

                    certificate = X509Certificate2.CreateFromPem(certText, keyText);
                }
            }
            catch (Exception ex)
            {
                // Any exception from the first attempt leads to a PEM load of both files. A
                // failure there falls to the outer catch and yields null.
                _logger.LogError(ex, "Failed to load certificate as PKCS#12, trying PEM format");

                // Fall back to PEM format
                var certText = await File.ReadAllTextAsync(certificatePath);
                var keyText = await File.ReadAllTextAsync(privateKeyPath);

                certificate = X509Certificate2.CreateFromPem(certText, keyText);
            }

            // Validate certificate
            if (!await ValidateCertificateAsync(certificate))
            {
                certificate.Dispose();
                return null;
            }

            // Cache the certificate
            await _cacheLock.WaitAsync();
            try
            {
                // Re-checks after re-acquiring the lock. If another caller cached this key in the
                // meantime, this copy is disposed and the existing instance is returned, so one
                // entry per key survives.
                if (_certificateCache.TryGetValue(cacheKey, out var existingCertificate))
                {
                    certificate.Dispose();
                    certificate = existingCertificate;
                }
                else
                {
                    _certificateCache[cacheKey] = certificate;
                }
            }
            finally
            {
                _cacheLock.Release();
            }

            _logger.LogInformation(
                "Successfully loaded certificate: {Subject} (Expires: {NotAfter})",
                certificate.Subject, certificate.NotAfter);

            return certificate;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load certificate from {CertPath} with key {KeyPath}", certificatePath,
                privateKeyPath);
            return null;
        }
    }

    /// <summary>
    /// Each source is tried in turn and a non-null result ends the search. Database and generated
    /// certificates are new instances on every call and are not cached here.
    /// </summary>
    public async Task<X509Certificate2?> GetSmtpCertificateAsync()
    {
        var domainName = _mailServerOptions.Smtp.HostName;

        // First priority: Load from database
        var databaseCertificate = await LoadCertificateFromDatabaseAsync(domainName, "smtp");
        if (databaseCertificate != null)
        {
            _logger.LogDebug("Using SMTP certificate from database for {DomainName}", domainName);
            return databaseCertificate;
        }

        // Second priority: Load from file system
        var fileCertificate = await LoadCertificateAsync(
            _mailServerOptions.Smtp.TlsCertificatePath,
            _mailServerOptions.Smtp.TlsPrivateKeyPath);

        if (fileCertificate != null)
        {
            _logger.LogDebug("Using SMTP certificate from file system for {DomainName}", domainName);
            return fileCertificate;
        }

        // Third priority: Auto-generate self-signed certificate
        _logger.LogWarning(
            "No SMTP certificate found in database or file system for {DomainName}, generating self-signed certificate",
            domainName);
        // A new key pair and certificate are generated on every call that reaches this point,
        // because nothing stores the result. An exception from generation is rethrown, so it
        // propagates out of this method.
        return await GenerateSelfSignedCertificateAsync(domainName);
    }

    /// <summary>
    /// Same three-step order as the SMTP lookup, using the IMAP host name, the IMAP paths and the
    /// database type "imap".
    /// </summary>
    public async Task<X509Certificate2?> GetImapCertificateAsync()
    {
        var domainName = _mailServerOptions.Imap.HostName;

        // First priority: Load from database
        var databaseCertificate = await LoadCertificateFromDatabaseAsync(domainName, "imap");
        if (databaseCertificate != null)
        {
            _logger.LogDebug("Using IMAP certificate from database for {DomainName}", domainName);
            return databaseCertificate;
        }

        // Second priority: Load from file system
        var fileCertificate = await LoadCertificateAsync(
            _mailServerOptions.Imap.TlsCertificatePath,
            _mailServerOptions.Imap.TlsPrivateKeyPath);

        if (fileCertificate != null)
        {
            _logger.LogDebug("Using IMAP certificate from file system for {DomainName}", domainName);
            return fileCertificate;
        }

        // Third priority: Auto-generate self-signed certificate
        _logger.LogWarning(
            "No IMAP certificate found in database or file system for {DomainName}, generating self-signed certificate",
            domainName);
        return await GenerateSelfSignedCertificateAsync(domainName);
    }

    /// <summary>
    /// Same three-step order, using the CalDAV options and the database type "caldav".
    /// </summary>
    public async Task<X509Certificate2?> GetCalDavCertificateAsync()
    {
        var domainName = _calDavOptions.HostName;

        // First priority: Load from database
        var databaseCertificate = await LoadCertificateFromDatabaseAsync(domainName, "caldav");
        if (databaseCertificate != null)
        {
            _logger.LogDebug("Using CalDAV certificate from database for {DomainName}", domainName);
            return databaseCertificate;
        }

        // Second priority: Load from file system
        var fileCertificate = await LoadCertificateAsync(
            _calDavOptions.TlsCertificatePath,
            _calDavOptions.TlsPrivateKeyPath);

        if (fileCertificate != null)
        {
            _logger.LogDebug("Using CalDAV certificate from file system for {DomainName}", domainName);
            return fileCertificate;
        }

        // Third priority: Auto-generate self-signed certificate
        _logger.LogWarning(
            "No CalDAV certificate found in database or file system for {DomainName}, generating self-signed certificate",
            domainName);
        return await GenerateSelfSignedCertificateAsync(domainName);
    }

    /// <summary>
    /// Same three-step order, using the CardDAV options and the database type "carddav".
    /// </summary>
    public async Task<X509Certificate2?> GetCardDavCertificateAsync()
    {
        var domainName = _cardDavOptions.HostName;

        // First priority: Load from database
        var databaseCertificate = await LoadCertificateFromDatabaseAsync(domainName, "carddav");
        if (databaseCertificate != null)
        {
            _logger.LogDebug("Using CardDAV certificate from database for {DomainName}", domainName);
            return databaseCertificate;
        }

        // Second priority: Load from file system
        var fileCertificate = await LoadCertificateAsync(
            _cardDavOptions.TlsCertificatePath,
            _cardDavOptions.TlsPrivateKeyPath);

        if (fileCertificate != null)
        {
            _logger.LogDebug("Using CardDAV certificate from file system for {DomainName}", domainName);
            return fileCertificate;
        }

        // Third priority: Auto-generate self-signed certificate
        _logger.LogWarning(
            "No CardDAV certificate found in database or file system for {DomainName}, generating self-signed certificate",
            domainName);
        return await GenerateSelfSignedCertificateAsync(domainName);
    }

    /// <summary>
    /// The result depends only on the validity dates and, when requirePrivateKey is true, on the
    /// presence of a private key. A chain that fails to build is logged but still returns true.
    /// Exceptions are logged and return false.
    /// </summary>
    public async Task<bool> ValidateCertificateAsync(X509Certificate2 certificate, bool requirePrivateKey = true)
    {
        try
        {
            // Check expiry
            var now = DateTime.Now;
            // Local time is compared with NotBefore and NotAfter, which X509Certificate2 also
            // reports in local time.
            if (certificate.NotBefore > now)
            {
                _logger.LogError("Certificate is not yet valid. Valid from: {NotBefore}", certificate.NotBefore);
                return false;
            }

            if (certificate.NotAfter < now)
            {
                _logger.LogError("Certificate has expired. Expired on: {NotAfter}", certificate.NotAfter);
                return false;
            }

            // Warn if certificate expires soon
            if (certificate.NotAfter < now.AddDays(30))
            {
                _logger.LogWarning("Certificate expires soon: {NotAfter} (Subject: {Subject})", certificate.NotAfter,
                    certificate.Subject);
            }

            // Check private key
            if (requirePrivateKey && !certificate.HasPrivateKey)
            {
                _logger.LogError("Certificate does not have an associated private key");
                return false;
            }

            // Check chain (if required); revocation only from locally cached lists, nothing is fetched
            using var chain = new X509Chain();
            // Offline mode consults only locally cached revocation data. ExcludeRoot skips the
            // revocation check on the root.
            chain.ChainPolicy.RevocationMode = X509RevocationMode.Offline;
            chain.ChainPolicy.RevocationFlag = X509RevocationFlag.ExcludeRoot;

            var chainValid = chain.Build(certificate);
            if (!chainValid)
            {
                _logger.LogWarning("Certificate chain validation failed for {Subject}:", certificate.Subject);
                // Each status entry explains one reason the chain did not build, such as an
                // untrusted root for a self-signed certificate.
                foreach (var status in chain.ChainStatus)
                {
                    _logger.LogWarning("  Chain error: {Status} - {StatusInformation}",
                        status.Status, status.StatusInformation);
                }

                // For development, we'll allow certificates with invalid chains
                // In production, you might want to be more strict
                _logger.LogWarning("Allowing certificate with invalid chain for development purposes");
            }

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to validate certificate: {Subject}", certificate.Subject);
            return false;
        }
    }

    /// <summary>
    /// Checks only the certificate file, with no key, so requirePrivateKey is false. A missing file
    /// or any exception gives false.
    /// </summary>
    public async Task<bool> IsCertificateValidAsync(string certificatePath)
    {
        try
        {
            if (!File.Exists(certificatePath))
                return false;

            // This constructor reads the public certificate only. The instance is disposed right
            // after validation because nothing keeps it.
            var certificate = new X509Certificate2(certificatePath);
            var isValid = await ValidateCertificateAsync(certificate, requirePrivateKey: false);
            certificate.Dispose();

            return isValid;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns null when no active record matches, when fields are missing or empty, or on any
    /// error, including a bad Base64 string, a field that is not a string, or a key that is not
    /// RSA.
    /// </summary>
    public async Task<X509Certificate2?> LoadCertificateFromDatabaseAsync(string domainName, string certificateType)
    {
        try
        {
            _logger.LogDebug("Loading certificate from database for domain: {DomainName}, type: {CertificateType}",
                domainName, certificateType);

            var certificateCollection = _dbCentre.GetBsonCollection("sslCertificates");

            // All three conditions must match: domain, service type such as "smtp", and isActive
            // set to true.
            var filter = MongoDB.Driver.Builders<MongoDB.Bson.BsonDocument>.Filter.And(
                MongoDB.Driver.Builders<MongoDB.Bson.BsonDocument>.Filter.Eq("domainName", domainName),
                MongoDB.Driver.Builders<MongoDB.Bson.BsonDocument>.Filter.Eq("certificateType", certificateType),
                MongoDB.Driver.Builders<MongoDB.Bson.BsonDocument>.Filter.Eq("isActive", true)
            );

            // No sort is applied, so with several active matches the first document the server
            // returns is used.
            var certificateDocument = await certificateCollection.Find(filter).FirstOrDefaultAsync();

            if (certificateDocument == null)
            {
                _logger.LogDebug("No certificate found in database for domain: {DomainName}, type: {CertificateType}",
                    domainName, certificateType);
                return null;
            }

            // Extract certificate data
            if (!certificateDocument.Contains("certificateBase64") ||
                !certificateDocument.Contains("privateKeyBase64"))
            {
                _logger.LogWarning("Certificate data incomplete in database for domain: {DomainName}", domainName);
                return null;
            }

            // AsString throws if the field holds a non-string BSON value. The outer catch turns
            // that into null.
            var certificateBase64 = certificateDocument["certificateBase64"].AsString;
            var privateKeyBase64 = certificateDocument["privateKeyBase64"].AsString;

            if (string.IsNullOrEmpty(certificateBase64) || string.IsNullOrEmpty(privateKeyBase64))
            {
                _logger.LogWarning("Certificate data is empty in database for domain: {DomainName}", domainName);
                return null;
            }

            // Convert Base64 to bytes
            var certificateBytes = Convert.FromBase64String(certificateBase64);
            var privateKeyBytes = Convert.FromBase64String(privateKeyBase64);

            // Reconstruct certificate with private key
            using var certificate = new X509Certificate2(certificateBytes);

            // Create RSA from private key
            using var rsa = RSA.Create();
            // ImportRSAPrivateKey expects a PKCS#1 RSAPrivateKey structure. A PKCS#8 key or a
            // non-RSA key throws here.
            rsa.ImportRSAPrivateKey(privateKeyBytes, out _);

            // Create certificate with private key
            var certificateWithKey = certificate.CopyWithPrivateKey(rsa);

            // Database certificates pass the same date and private-key checks as file ones. A
            // certificate that fails is disposed before returning null.
            if (!await ValidateCertificateAsync(certificateWithKey))
            {
                certificateWithKey.Dispose();
                return null;
            }

            _logger.LogInformation("Successfully loaded certificate from database for domain: {DomainName}", domainName);

            return certificateWithKey;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading certificate from database for domain: {DomainName}, type: {CertificateType}",
                domainName, certificateType);
            return null;
        }
    }

    /// <summary>
    /// Generation runs on a thread-pool thread through Task.Run, because creating an RSA key is
    /// CPU-bound work.
    /// </summary>
    public async Task<X509Certificate2?> GenerateSelfSignedCertificateAsync(string domainName, TimeSpan? validityPeriod = null)
    {
        return await Task.Run(() =>
        {
            try
            {
                _logger.LogInformation("Generating self-signed certificate for domain: {DomainName}", domainName);

                // Default validity period: 1 year
                var validity = validityPeriod ?? TimeSpan.FromDays(365);

                // Create RSA key pair
                using var rsa = RSA.Create(2048);

                // Create certificate request
                var certificateRequest = new CertificateRequest(
                    $"CN={domainName}",
                    rsa,
                    HashAlgorithmName.SHA256,
                    RSASignaturePadding.Pkcs1);

                // Add extensions
                certificateRequest.CertificateExtensions.Add(
                    new X509BasicConstraintsExtension(false, false, 0, false));

                // Limits key use to signing and key encipherment, as an RSA TLS server certificate
                // needs. The extension is not marked critical.
                certificateRequest.CertificateExtensions.Add(
                    new X509KeyUsageExtension(
                        X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment,
                        false));

                // Add Subject Alternative Name
                var sanBuilder = new SubjectAlternativeNameBuilder();
                // Each prefix is added only when the name doesn't already start with it, and the
                // check is case-sensitive. For example "example.org" gets example.org plus mail.,
                // smtp. and imap. variants. "mail.example.org" gets mail.example.org,
                // smtp.mail.example.org and imap.mail.example.org.
                sanBuilder.AddDnsName(domainName);
                if (!domainName.StartsWith("mail."))
                {
                    sanBuilder.AddDnsName($"mail.{domainName}");
                }
                if (!domainName.StartsWith("smtp."))
                {
                    sanBuilder.AddDnsName($"smtp.{domainName}");
                }
                if (!domainName.StartsWith("imap."))
                {
                    sanBuilder.AddDnsName($"imap.{domainName}");
                }
                certificateRequest.CertificateExtensions.Add(sanBuilder.Build());

                // Create self-signed certificate
                var certificate = certificateRequest.CreateSelfSigned(
                    DateTimeOffset.UtcNow,
                    DateTimeOffset.UtcNow.Add(validity));

                _logger.LogInformation("Successfully generated self-signed certificate for domain: {DomainName}, valid until: {ValidUntil}", 
                    domainName, certificate.NotAfter);

                return certificate;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error generating self-signed certificate for domain: {DomainName}", domainName);
                throw;
            }
        });
    }

    /// <summary>
    /// Waits synchronously for the lock, disposes every cached certificate, including any instances
    /// already handed to callers, and then disposes the semaphore. After this, LoadCertificateAsync
    /// can no longer acquire the lock.
    /// </summary>
    public void Dispose()
    {
        _cacheLock.Wait();
        try
        {
            foreach (var certificate in _certificateCache.Values)
            {
                certificate.Dispose();
            }

            _certificateCache.Clear();
        }
        finally
        {
            _cacheLock.Release();
            _cacheLock.Dispose();
        }
    }
}
