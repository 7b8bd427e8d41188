/*
 * Manages mail accounts that belong to a merchant and, optionally, to a user. Reads, creates,
 * updates and deletes all go through EmailAccountRepository. Hosted accounts store a salted PBKDF2
 * hash of the mailbox password. IMAP accounts store their IMAP and SMTP passwords AES-encrypted so
 * DecryptPassword can recover them later. Both ciphers use a key derived from the configured
 * OeCore:EmailEncryptionKey, so ciphertext only decrypts while that setting keeps the value it was
 * encrypted under. Both create paths reject an address that already exists for the merchant before
 * building anything.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TorroZo.Common.Communications;
using TorroZo.Common.Global;
using TorroZo.Data.Repositories.Communications;
using TorroZo.Data.Repositories.Obelisk.Email;

namespace TorroZo.Services.Communications;

public class EmailAccountService : IOEliteService
{
    private readonly ILogger<EmailAccountService> _logger;
    private readonly EmailAccountRepository _emailAccountRepository;
    private readonly OeCore _oeCore;
    /// <summary>
    /// The setting is read from configuration on every access and not cached. A missing value
    /// therefore throws on the first encrypt or decrypt call, not when the service is constructed.
    /// </summary>
    private string EncryptionKey => _oeCore.Configuration["OeCore:EmailEncryptionKey"]
        ?? throw new InvalidOperationException("OeCore:EmailEncryptionKey is not configured");

    public EmailAccountService(ILogger<EmailAccountService> logger
        , EmailAccountRepository emailAccountRepository
        , OeCore oeCore)
    {
        _logger = logger;
        _emailAccountRepository = emailAccountRepository;
        _oeCore = oeCore;
    }

    /// <summary>
    /// Gets all email accounts for a merchant
    /// </summary>
    public async Task<EmailAccountCollection> GetAccountsAsync(DbObjectId merchantId, DbObjectId? userId = null, bool includeInactive = false)
    {
        // With a user id, the lookup narrows to that user's accounts but still passes the merchant
        // id. Without one, the merchant-wide query runs. includeInactive is forwarded unchanged to
        // either query.
        if (userId.HasValue)
        {
            return await _emailAccountRepository.GetByUserIdAsync(userId.Value, merchantId, includeInactive);
        }
        return await _emailAccountRepository.GetByMerchantIdAsync(merchantId, includeInactive);
    }

    /// <summary>
    /// Gets a specific email account by ID
    /// </summary>
    public async Task<EmailAccount?> GetAccountByIdAsync(DbObjectId accountId, DbObjectId merchantId)
    {
        // A null result is what UpdateAccountAsync and IsQuotaExceededAsync treat as a missing
        // account.
        return await _emailAccountRepository.GetByIdAsync(accountId, merchantId);
    }

    /// <summary>
    /// Creates a new TorroZo-hosted email account
    /// </summary>
    public async Task<EmailAccount> CreateTorroZoHostedAccountAsync(DbObjectId merchantId, DbObjectId? userId, string email, string password, string displayName, long quotaTotal = 2000, bool autoResponder = false, string? autoResponderMessage = null, bool spamFilter = true)
    {
        // Check if email already exists
        var existingAccount = await _emailAccountRepository.EmailExistsAsync(email, merchantId);
        // A duplicate throws before any hashing or storage, so nothing is written for it.
        if (existingAccount)
        {
            throw new InvalidOperationException($"Email account '{email}' already exists for this merchant");
        }

        // Hash password
        var passwordHash = HashPassword(password);

        // Create account
        var account = new EmailAccount
        {
            OwnerMerchantId = merchantId,
            UserId = userId,
            Email = email.ToLowerInvariant(),
            DisplayName = displayName,
            AccountType = EmailAccountType.TorroZo,
            PasswordHash = passwordHash,
            QuotaTotal = quotaTotal,
            AutoResponder = autoResponder,
            AutoResponderMessage = autoResponderMessage,
            SpamFilter = spamFilter,
            IsActive = true,
            IsVerified = false
        };

        var createdAccount = await _emailAccountRepository.CreateAsync(account);
        
        _logger.LogInformation("Created TorroZo-hosted email account: {Email} for merchant {MerchantId}", email, merchantId);
        
        return createdAccount;
    }

    /// <summary>
    /// Creates a new IMAP-connected email account
    /// </summary>
    public async Task<EmailAccount> CreateImapAccountAsync(
        DbObjectId merchantId, 
        DbObjectId? userId, 
        string email,
        string displayName,
        string imapHost,
        int imapPort,
        string imapUsername,
        string imapPassword,
        bool imapUseSsl,
        string smtpHost,
        int smtpPort,
        string smtpUsername,
        string smtpPassword,
        bool smtpUseTls)
    {
        // Check if email already exists
        var existingAccount = await _emailAccountRepository.EmailExistsAsync(email, merchantId);
        if (existingAccount)
        {
            throw new InvalidOperationException($"Email account '{email}' already exists for this merchant");
        }

        // Test IMAP connection first
        var testResult = await TestImapConnectionAsync(imapHost, imapPort, imapUsername, imapPassword, imapUseSsl);
        // A failed test throws before the passwords are encrypted or anything is stored, and the
        // test's error message is embedded in the exception text.
        if (!testResult.Success)
        {
            throw new InvalidOperationException($"IMAP connection failed: {testResult.ErrorMessage}");
        }

        // Encrypt passwords
        var encryptedImapPassword = EncryptPassword(imapPassword);
        // Each call picks its own random IV, so identical IMAP and SMTP passwords still produce
        // different stored strings. Either call throws if the encryption key is not configured,
        // which also stops the account from being created.
        var encryptedSmtpPassword = EncryptPassword(smtpPassword);

        // Create account
        var account = new EmailAccount
        {
            OwnerMerchantId = merchantId,
            UserId = userId,
            Email = email.ToLowerInvariant(),
            DisplayName = displayName,
            AccountType = EmailAccountType.Imap,
            ImapConfig = new EmailImapConfig
            {
                Host = imapHost,
                Port = imapPort,
                Username = imapUsername,
                PasswordEncrypted = encryptedImapPassword,
                UseSsl = imapUseSsl
            },
            SmtpConfig = new EmailSmtpConfig
            {
                Host = smtpHost,
                Port = smtpPort,
                Username = smtpUsername,
                PasswordEncrypted = encryptedSmtpPassword,
                UseTls = smtpUseTls
            },
            IsActive = true,
            IsVerified = false // the connection test is a placeholder that verifies nothing (TestImapConnectionAsync)
        };

        // No quota, auto-responder or spam settings are assigned on this path, so those fields
        // keep whatever defaults EmailAccount gives them.
        var createdAccount = await _emailAccountRepository.CreateAsync(account);
        
        _logger.LogInformation("Created IMAP-connected email account: {Email} for merchant {MerchantId}", email, merchantId);
        
        return createdAccount;
    }

    /// <summary>
    /// Updates an email account
    /// </summary>
    public async Task<EmailAccount> UpdateAccountAsync(
        DbObjectId accountId, 
        DbObjectId merchantId,
        string? displayName = null,
        long? quotaTotal = null,
        bool? isActive = null,
        bool? autoResponder = null,
        string? autoResponderMessage = null,
        bool? spamFilter = null)
    {
        // The current record is loaded first so that only the supplied fields change and every
        // other field is written back as it was.
        var account = await _emailAccountRepository.GetByIdAsync(accountId, merchantId);
        if (account == null)
        {
            throw new InvalidOperationException("Email account not found");
        }

        // Update fields if provided
        if (displayName != null)
            account.DisplayName = displayName;
        if (quotaTotal.HasValue)
            account.QuotaTotal = quotaTotal.Value;
        if (isActive.HasValue)
            account.IsActive = isActive.Value;
        if (autoResponder.HasValue)
            account.AutoResponder = autoResponder.Value;
        // For every optional argument, null means "leave unchanged". The auto-responder message
        // can therefore be replaced, even with an empty string, but cannot be set back to null
        // through this method.
        if (autoResponderMessage != null)
            account.AutoResponderMessage = autoResponderMessage;
        if (spamFilter.HasValue)
            account.SpamFilter = spamFilter.Value;

        // The whole loaded record goes to UpdateAsync, even when every optional argument was null.
        var updatedAccount = await _emailAccountRepository.UpdateAsync(account);
        
        _logger.LogInformation("Updated email account: {AccountId} for merchant {MerchantId}", accountId, merchantId);
        
        return updatedAccount;
    }

    /// <summary>
    /// Deletes an email account
    /// </summary>
    public async Task<bool> DeleteAccountAsync(DbObjectId accountId, DbObjectId merchantId)
    {
        // The repository's result is returned as is. A false result is neither logged nor turned
        // into an exception, unlike the not-found case in UpdateAccountAsync.
        var success = await _emailAccountRepository.DeleteAsync(accountId, merchantId);
        
        if (success)
        {
            _logger.LogInformation("Deleted (soft) email account: {AccountId} for merchant {MerchantId}", accountId, merchantId);
        }
        
        return success;
    }

    /// <summary>
    /// Hashes a password with PBKDF2-HMAC-SHA256 and a random salt, as "PBKDF2$iterations$salt$hash"
    /// </summary>
    private string HashPassword(string password)
    {
        // A fresh 16-byte salt per call means two accounts with the same password get different
        // stored hashes.
        var salt = RandomNumberGenerator.GetBytes(16);
        var hashedBytes = Rfc2898DeriveBytes.Pbkdf2(password, salt, 100000, HashAlgorithmName.SHA256, 32);
        // The result has four '$'-separated parts: the tag PBKDF2, the iteration count 100000, the
        // 24-character Base64 salt, and the 44-character Base64 of the 32-byte derived key.
        return $"PBKDF2$100000${Convert.ToBase64String(salt)}${Convert.ToBase64String(hashedBytes)}";
    }

    /// <summary>
    /// Verifies a password against its hash; a hash stored before salting is a single SHA256
    /// </summary>
    public bool VerifyPassword(string password, string passwordHash)
    {
        // The prefix test is case-sensitive, so only values in HashPassword's exact format go to
        // MailUserRepository.VerifyPassword. A null passwordHash throws here.
        if (passwordHash.StartsWith("PBKDF2$"))
            return MailUserRepository.VerifyPassword(password, passwordHash);
        var hashedPassword = Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(password)));
        // FixedTimeEquals compares the two Base64 strings as bytes, in time that does not depend
        // on where they first differ, and returns false when their lengths differ.
        return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(hashedPassword), Encoding.UTF8.GetBytes(passwordHash));
    }

    /// <summary>
    /// Encrypts a password for storage
    /// </summary>
    private string EncryptPassword(string plainText)
    {
        using var aes = Aes.Create();
        // The key is the SHA-256 of the configured string, which is 32 bytes and so selects
        // AES-256. Aes.Create supplies its default CBC mode with PKCS7 padding.
        aes.Key = DeriveKeyFromPassword(EncryptionKey);
        aes.GenerateIV();
        
        using var encryptor = aes.CreateEncryptor(aes.Key, aes.IV);
        // The output layout is the 16-byte IV followed by the ciphertext; DecryptPassword relies
        // on this when it splits the blob.
        using var ms = new MemoryStream();
        
        // Write IV first
        ms.Write(aes.IV, 0, aes.IV.Length);
        
        // Encrypt and write data
        using (var cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
        using (var writer = new StreamWriter(cs))
        {
            // StreamWriter writes UTF-8 without a byte-order mark. Disposing the writer and
            // CryptoStream at the end of this block flushes the final padded block before ToArray
            // reads the stream.
            writer.Write(plainText);
        }
        
        // For example, a 10-byte password pads to one 16-byte block, so the blob is 16 + 16 = 32
        // bytes and the Base64 result is 44 characters.
        return Convert.ToBase64String(ms.ToArray());
    }

    /// <summary>
    /// Decrypts a password from storage
    /// </summary>
    public string DecryptPassword(string cipherText)
    {
        // The input must be the Base64 layout EncryptPassword produces; text that is not valid
        // Base64 throws FormatException.
        var cipherBytes = Convert.FromBase64String(cipherText);
        
        using var aes = Aes.Create();
        aes.Key = DeriveKeyFromPassword(EncryptionKey);
        
        // Extract IV
        var iv = new byte[aes.IV.Length];
        Array.Copy(cipherBytes, 0, iv, 0, iv.Length);
        // A freshly created Aes already holds a random IV, which is used above only for its
        // 16-byte length. The IV stored in the first 16 bytes of the blob then replaces it.
        aes.IV = iv;
        
        using var decryptor = aes.CreateDecryptor(aes.Key, aes.IV);
        // This stream covers only the bytes after the IV. A value encrypted under a different
        // configured key will not decrypt back to its original text.
        using var ms = new MemoryStream(cipherBytes, iv.Length, cipherBytes.Length - iv.Length);
        using var cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Read);
        using var reader = new StreamReader(cs);
        
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Derives encryption key from password
    /// </summary>
    private byte[] DeriveKeyFromPassword(string password)
    {
        using var sha256 = SHA256.Create();
        // There is no salt, so the same configured string yields the same 32-byte key on every
        // call, which lets a later DecryptPassword reproduce the key EncryptPassword used.
        return sha256.ComputeHash(Encoding.UTF8.GetBytes(password));
    }

    /// <summary>
    /// Tests IMAP connection (placeholder implementation)
    /// </summary>
    private async Task<ImapTestResult> TestImapConnectionAsync(string host, int port, string username, string password, bool useSsl)
    {
        try
        {
            // Simulates a successful connection
            await Task.Delay(100); // Simulate network delay
            
            _logger.LogInformation("IMAP connection test successful: {Host}:{Port} for user {Username}", host, port, username);
            
            return new ImapTestResult
            {
                Success = true,
                ErrorMessage = null
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "IMAP connection test failed: {Host}:{Port} for user {Username}", host, port, username);
            
            return new ImapTestResult
            {
                Success = false,
                ErrorMessage = ex.Message
            };
        }
    }

    /// <summary>
    /// Updates account quota usage
    /// </summary>
    public async Task UpdateQuotaUsedAsync(DbObjectId accountId, long quotaUsed)
    {
        // The value is stored as given and is not compared with QuotaTotal here; only
        // IsQuotaExceededAsync makes that comparison.
        await _emailAccountRepository.UpdateQuotaUsedAsync(accountId, quotaUsed);
        _logger.LogInformation("Updated quota for account {AccountId}: {QuotaUsed} MB", accountId, quotaUsed);
    }

    /// <summary>
    /// Checks if account is over quota
    /// </summary>
    public async Task<bool> IsQuotaExceededAsync(DbObjectId accountId, DbObjectId merchantId)
    {
        var account = await _emailAccountRepository.GetByIdAsync(accountId, merchantId);
        if (account == null)
        {
            // A missing account reports "not exceeded" instead of throwing.
            return false;
        }

        // Reaching the limit counts as exceeded. For example, QuotaUsed 2000 with QuotaTotal 2000
        // returns true, while 1999 returns false.
        return account.QuotaUsed >= account.QuotaTotal;
    }

    /// <summary>
    /// Updates last sync timestamp
    /// </summary>
    public async Task UpdateLastSyncAsync(DbObjectId accountId, DateTime syncTime)
    {
        await _emailAccountRepository.UpdateLastSyncAsync(accountId, syncTime);
    }
}

/// <summary>
/// Result of IMAP connection test
/// </summary>
public class ImapTestResult
{
    /// <summary>
    /// When this is false, CreateImapAccountAsync copies ErrorMessage into the exception it throws.
    /// </summary>
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}
