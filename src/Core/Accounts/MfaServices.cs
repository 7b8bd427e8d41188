/*
 * Runs TOTP two-factor authentication against a contact's stored credential record.
 * EnableTotpAsync stores a fresh Base32 secret and hashed backup codes but leaves the enabled flag
 * false. VerifyTotpSetupAsync sets the flag only after one valid code, and ValidateTotpAsync
 * accepts codes only once that flag is set. At login a code is checked against the replay cache
 * first, then as a TOTP code over three adjacent 30-second steps, and last against the single-use
 * backup hashes. Shared state is the credential record, read and written through the repository,
 * and an in-process memory cache of recently accepted codes.
 */
using TorroZo.Common.Global;
using TorroZo.Common.Core;
using TorroZo.Common.Security;
using TorroZo.Data.Repositories.Core.Accounts;
using Microsoft.Extensions.Caching.Memory;

namespace TorroZo.Services.Core.Accounts;

/// <summary>
/// Time-based One-Time Password (TOTP) Multi-Factor Authentication service
/// </summary>
public class TotpMfaService : IOEliteService
{
    private readonly AuthCredentialsRepository _authCredentialsRepository;
    private readonly ContactService _contactService;
    /// <summary>
    /// Holds used-code markers for replay checks; the entries live only in this process's memory
    /// and expire on their own.
    /// </summary>
    private readonly IMemoryCache _cache;
    
    private const string Issuer = "TorroZo";
    /// <summary>
    /// Sets both the length a submitted code must have and the digits generated, and it is also
    /// advertised as the digits parameter in the setup URI.
    /// </summary>
    private const int TotpCodeLength = 6;
    /// <summary>
    /// Sets the TOTP step and, multiplied by three, how long a used code stays blocked outside
    /// development.
    /// </summary>
    private const int TotpTimeStep = 30; // seconds
    private const int BackupCodeCount = 10;
    private const int BackupCodeLength = 8;

    public TotpMfaService(
        AuthCredentialsRepository authCredentialsRepository,
        ContactService contactService,
        IMemoryCache cache,
        OeCore oeCore)
    {
        _authCredentialsRepository = authCredentialsRepository;
        _contactService = contactService;
        _cache = cache;
    }

    /// <summary>
    /// Enables TOTP for a contact by generating a secret key and QR code
    /// </summary>
    public async Task<TotpSetupResult> EnableTotpAsync(DbObjectId contactId)
    {
        try
        {
            // The contact is needed for its PrimaryEmail, which labels the account in the setup
            // URI.
            var contact = await _contactService.GetContactAsync(contactId);
            if (contact == null)
            {
                OeCore.LogError($"Contact not found for ID: {contactId}");
                return new TotpSetupResult { Success = false, Error = "Contact not found" };
            }

            var authCredentials = await _authCredentialsRepository.GetByContactIdAsync(contactId);
            if (authCredentials == null)
            {
                return new TotpSetupResult { Success = false, Error = "Authentication credentials not found" };
            }

            // Only a confirmed setup is refused; a pending setup with the flag still false can be
            // restarted, which replaces the secret and backup codes.
            if (authCredentials.TwoFactorEnabled)
            {
                return new TotpSetupResult { Success = false, Error = "TOTP is already enabled for this account" };
            }

            // Generate secret key for TOTP
            var secretKey = GenerateSecretKey();
            
            // Generate backup codes
            var backupCodes = GenerateBackupCodes();

            // Store the secret key and backup codes securely
            authCredentials.TotpSecretKey = secretKey;
            // Only hashes are persisted; the plaintext codes leave this method once, in the
            // returned result.
            authCredentials.BackupCodes = backupCodes.Select(code => HashBackupCode(code)).ToList();
            authCredentials.TwoFactorEnabled = false; // Will be enabled after successful verification

            // Persisting before returning lets VerifyTotpSetupAsync read the same secret the user
            // scans.
            await _authCredentialsRepository.UpdateAsync(authCredentials);

            // Generate QR code URI for TOTP app setup
            var qrCodeUri = GenerateQrCodeUri(contact.PrimaryEmail, secretKey);

            return new TotpSetupResult
            {
                Success = true,
                SecretKey = secretKey,
                QrCodeUri = qrCodeUri,
                BackupCodes = backupCodes
            };
        }
        catch (Exception ex)
        {
            // Any exception becomes a failed result with a generic message; the details go only to
            // the log.
            OeCore.LogError($"Error enabling TOTP for contact {contactId}", ex);
            return new TotpSetupResult() { Success = false, Error = "An error occurred during TOTP setup" };
        }
    }

    /// <summary>
    /// Confirms TOTP setup by validating a test code
    /// </summary>
    public async Task<bool> VerifyTotpSetupAsync(DbObjectId contactId, string totpCode)
    {
        try
        {
            var authCredentials = await _authCredentialsRepository.GetByContactIdAsync(contactId);
            if (authCredentials == null || string.IsNullOrEmpty(authCredentials.TotpSecretKey))
            {
                OeCore.LogWarning($"TOTP verification attempted for contact {contactId} without setup");
                return false;
            }

            // Repeat confirmations return true without checking the submitted code.
            if (authCredentials.TwoFactorEnabled)
            {
                OeCore.LogInformation($"TOTP already enabled for contact {contactId}");
                return true;
            }

            if (!ValidateTotpCode(authCredentials.TotpSecretKey, totpCode))
            {
                OeCore.LogWarning($"Invalid TOTP code during setup verification for contact {contactId}");
                return false;
            }

            // Enable TOTP
            authCredentials.TwoFactorEnabled = true;
            await _authCredentialsRepository.UpdateAsync(authCredentials);

            OeCore.LogInformation($"TOTP successfully enabled for contact {contactId}");
            return true;
        }
        catch (Exception ex)
        {
            OeCore.LogError($"Error verifying TOTP setup for contact {contactId}", ex);
            return false;
        }
    }

    /// <summary>
    /// Validates a TOTP code for authentication
    /// </summary>
    public async Task<TotpValidationResult> ValidateTotpAsync(DbObjectId contactId, string totpCode)
    {
        try
        {
            var authCredentials = await _authCredentialsRepository.GetByContactIdAsync(contactId);
            if (authCredentials == null)
            {
                return new TotpValidationResult { IsValid = false, Error = "Authentication credentials not found" };
            }

            // Both the flag and a secret are required, so a setup that was never confirmed cannot
            // be used to log in.
            if (!authCredentials.TwoFactorEnabled || string.IsNullOrEmpty(authCredentials.TotpSecretKey))
            {
                return new TotpValidationResult { IsValid = false, Error = "Two-factor authentication is not enabled" };
            }

            // Security: Prevent TOTP code replay within validity window
            // Check if this exact code was recently used (within 30-second window with grace period)
            if (await IsCodeRecentlyUsedAsync(contactId, totpCode))
            {
                OeCore.LogWarning($"TOTP code replay attempt for contact {contactId}");
                return new TotpValidationResult { IsValid = false, Error = "Code has already been used" };
            }

            // Check TOTP code
            if (ValidateTotpCode(authCredentials.TotpSecretKey, totpCode))
            {
                // Mark code as used to prevent replay
                await RecordCodeUsageAsync(contactId, totpCode);
                
                OeCore.LogInformation($"Valid TOTP code provided for contact {contactId}");
                return new TotpValidationResult { IsValid = true, Method = "TOTP" };
            }

            // Check backup codes
            if (authCredentials.BackupCodes?.Any() == true)
            {
                // Generated codes come from Convert.ToHexString and are upper-case, so "a1b2c3d4"
                // is upper-cased to "A1B2C3D4" before hashing and can then match the stored hash.
                var hashedCode = HashBackupCode(totpCode.ToUpperInvariant()); // backup codes are upper-case hex
                
                if (authCredentials.BackupCodes.Contains(hashedCode))
                {
                    // Remove used backup code
                    authCredentials.BackupCodes.Remove(hashedCode);
                    await _authCredentialsRepository.UpdateAsync(authCredentials);
                    
                    OeCore.LogInformation($"Valid backup code used for contact {contactId}");
                    return new TotpValidationResult { IsValid = true, Method = "BackupCode" };
                }
            }

            OeCore.LogWarning($"Invalid TOTP/backup code for contact {contactId}");
            return new TotpValidationResult { IsValid = false, Error = "Invalid authentication code" };
        }
        catch (Exception ex)
        {
            OeCore.LogError($"Error validating TOTP for contact {contactId}", ex);
            return new TotpValidationResult() { IsValid = false, Error = "An error occurred during validation" };
        }
    }

    private bool ValidateTotpCode(string secretKey, string code)
    {
        // Requires exactly TotpCodeLength characters; for example, an 8-character backup code
        // fails here and falls through to the backup check.
        if (string.IsNullOrEmpty(secretKey) || string.IsNullOrEmpty(code) || code.Length != TotpCodeLength)
            return false;

        // Integer division gives the step number; for example, 1,000,000,015 / 30 = 33,333,333.
        var currentTimeStep = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / TotpTimeStep;
        
        // Check current time step and adjacent ones for clock drift tolerance
        for (int i = -1; i <= 1; i++)
        {
            var timeStep = currentTimeStep + i;
            var expectedCode = GenerateTotpCode(secretKey, timeStep);
            
            if (expectedCode == code)
                return true;
        }
        
        return false;
    }

    /// <summary>
    /// Disables TOTP for a contact
    /// </summary>
    public async Task<bool> DisableTotpAsync(DbObjectId contactId)
    {
        try
        {
            var authCredentials = await _authCredentialsRepository.GetByContactIdAsync(contactId);
            if (authCredentials == null)
            {
                return false;
            }

            // Clears the secret and backup codes along with the flag, so a later EnableTotpAsync
            // starts from nothing.
            authCredentials.TwoFactorEnabled = false;
            authCredentials.TotpSecretKey = null;
            authCredentials.BackupCodes = null;

            await _authCredentialsRepository.UpdateAsync(authCredentials);

            OeCore.LogInformation($"TOTP disabled for contact {contactId}");
            return true;
        }
        catch (Exception ex)
        {
            OeCore.LogError($"Error disabling TOTP for contact {contactId}", ex);
            return false;
        }
    }

    /// <summary>
    /// Regenerates backup codes for a contact
    /// </summary>
    public async Task<List<string>?> RegenerateBackupCodesAsync(DbObjectId contactId)
    {
        try
        {
            var authCredentials = await _authCredentialsRepository.GetByContactIdAsync(contactId);
            // Returns null both for missing credentials and for a setup not yet confirmed.
            if (authCredentials == null || !authCredentials.TwoFactorEnabled)
            {
                return null;
            }

            var newBackupCodes = GenerateBackupCodes();
            authCredentials.BackupCodes = newBackupCodes.Select(code => HashBackupCode(code)).ToList();
            
            await _authCredentialsRepository.UpdateAsync(authCredentials);

            OeCore.LogInformation($"Backup codes regenerated for contact {contactId}");
            return newBackupCodes;
        }
        catch (Exception ex)
        {
            OeCore.LogError($"Error regenerating backup codes for contact {contactId}", ex);
            return null;
        }
    }

    /// <summary>
    /// Gets the number of remaining backup codes for a contact
    /// </summary>
    public async Task<int> GetRemainingBackupCodesAsync(DbObjectId contactId)
    {
        try
        {
            var authCredentials = await _authCredentialsRepository.GetByContactIdAsync(contactId);
            // Returns 0 for no credentials, no codes, or an error alike; callers cannot tell these
            // cases apart.
            return authCredentials?.BackupCodes?.Count ?? 0;
        }
        catch (Exception ex)
        {
            OeCore.LogError($"Error getting backup code count for contact {contactId}", ex);
            return 0;
        }
    }

    #region Private Methods

    private string GenerateSecretKey()
    {
        // Generate a 160-bit (20-byte) secret key
        using var rng = System.Security.Cryptography.RandomNumberGenerator.Create();
        // 20 bytes are 160 bits, which Base32 writes as exactly 32 characters with no padding.
        var secretBytes = new byte[20];
        rng.GetBytes(secretBytes);
        
        // Convert to Base32 (RFC 4648)
        return Base32Encode(secretBytes);
    }

    private List<string> GenerateBackupCodes()
    {
        var codes = new List<string>();
        using var rng = System.Security.Cryptography.RandomNumberGenerator.Create();
        
        for (int i = 0; i < BackupCodeCount; i++)
        {
            // For example, the bytes 0A FF 01 7C become "0AFF017C".
            var codeBytes = new byte[4]; // 32 bits = 8 hex characters
            rng.GetBytes(codeBytes);
            var code = Convert.ToHexString(codeBytes);
            codes.Add(code);
        }
        
        return codes;
    }

    /// <summary>
    /// The hash is deterministic with no per-code salt, which is what lets a List.Contains lookup
    /// find a stored code.
    /// </summary>
    private string HashBackupCode(string code)
    {
        using var sha256 = System.Security.Cryptography.SHA256.Create();
        var hashBytes = sha256.ComputeHash(System.Text.Encoding.UTF8.GetBytes(code));
        return Convert.ToBase64String(hashBytes);
    }

    private string GenerateQrCodeUri(string accountName, string secretKey)
    {
        var encodedAccount = Uri.EscapeDataString(accountName);
        var encodedIssuer = Uri.EscapeDataString(Issuer);
        
        // Uses the otpauth key URI form read by authenticator apps. The secret is not escaped
        // because the Base32 alphabet needs none.
        return $"otpauth://totp/{encodedIssuer}:{encodedAccount}?secret={secretKey}&issuer={encodedIssuer}&digits={TotpCodeLength}&period={TotpTimeStep}";
    }

    /// <summary>
    /// Follows the HOTP/TOTP construction: HMAC-SHA1 keyed by the decoded secret over the step
    /// number as an 8-byte big-endian counter.
    /// </summary>
    private string GenerateTotpCode(string secretKey, long timeStep)
    {
        var secretBytes = Base32Decode(secretKey);
        var timeBytes = BitConverter.GetBytes(timeStep);
        
        // The counter must be big-endian, so on little-endian machines the bytes are reversed.
        if (BitConverter.IsLittleEndian)
            Array.Reverse(timeBytes);
        
        using var hmac = new System.Security.Cryptography.HMACSHA1(secretBytes);
        var hash = hmac.ComputeHash(timeBytes);
        
        // Dynamic truncation
        var offset = hash[^1] & 0x0F;
        // Masking the top bit keeps the 31-bit value non-negative before the modulo.
        var truncatedHash = ((hash[offset] & 0x7F) << 24) |
                           ((hash[offset + 1] & 0xFF) << 16) |
                           ((hash[offset + 2] & 0xFF) << 8) |
                           (hash[offset + 3] & 0xFF);
        
        // For example, 1,234,567,890 % 1,000,000 = 567,890, and a result of 42 is padded to
        // "000042".
        var code = truncatedHash % (int)Math.Pow(10, TotpCodeLength);
        return code.ToString().PadLeft(TotpCodeLength, '0');
    }

    /// <summary>
    /// Shifts each byte into a bit buffer and emits one character per 5 bits. Leftover bits are
    /// padded with zeros on the right, and no '=' padding is added. For example, the single byte
    /// 0xFF gives index 31 ('7') and then (255 &lt;&lt; 2) &amp; 31 = 28 ('4'), so "74".
    /// </summary>
    private string Base32Encode(byte[] bytes)
    {
        const string alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
        var result = new System.Text.StringBuilder();
        
        int buffer = 0;
        int bitsLeft = 0;
        
        foreach (byte b in bytes)
        {
            buffer = (buffer << 8) | b;
            bitsLeft += 8;
            
            // Only the low bitsLeft bits of buffer matter; the mask with 31 ignores the higher
            // bits that pile up as the buffer shifts.
            while (bitsLeft >= 5)
            {
                result.Append(alphabet[(buffer >> (bitsLeft - 5)) & 31]);
                bitsLeft -= 5;
            }
        }
        
        if (bitsLeft > 0)
        {
            result.Append(alphabet[(buffer << (5 - bitsLeft)) & 31]);
        }
        
        return result.ToString();
    }

    /// <summary>
    /// Reverses Base32Encode, upper-casing first and skipping any character outside the alphabet,
    /// such as spaces or '='. Fewer than 8 trailing bits are dropped, so 32 characters decode back
    /// to 20 bytes.
    /// </summary>
    private byte[] Base32Decode(string base32)
    {
        const string alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
        var result = new List<byte>();
        
        int buffer = 0;
        int bitsLeft = 0;
        
        foreach (char c in base32.ToUpper())
        {
            var index = alphabet.IndexOf(c);
            if (index < 0) continue;
            
            buffer = (buffer << 5) | index;
            bitsLeft += 5;
            
            // An if is enough here: each character adds only 5 bits, so at most one byte completes
            // per character.
            if (bitsLeft >= 8)
            {
                result.Add((byte)(buffer >> (bitsLeft - 8)));
                bitsLeft -= 8;
            }
        }
        
        return result.ToArray();
    }

    /// <summary>
    /// Checks if a TOTP code was recently used (within the 30-second validity window plus grace period)
    /// Uses the in-memory cache, with a shorter replay window in development for faster testing
    /// </summary>
    private async Task<bool> IsCodeRecentlyUsedAsync(DbObjectId contactId, string code)
    {
        // Use a shorter replay window in development for faster/more reliable testing
        var isDevelopment = Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT") == "Development" ||
                           Environment.GetEnvironmentVariable("DOTNET_ENVIRONMENT") == "Development";

        // In development a cached hit counts only if it is under 10 seconds old, matching the
        // shorter lifetime set by RecordCodeUsageAsync.
        if (isDevelopment)
        {
            var key = $"totp_used_code_{contactId}_{code}";
            if (_cache.TryGetValue(key, out var usedTimestamp) && usedTimestamp is DateTime timestamp)
            {
                // Only prevent replay within a very short window (10 seconds for development)
                var timeSinceUsed = DateTime.UtcNow.Subtract(timestamp);
                return timeSinceUsed.TotalSeconds < 10;
            }
            return false;
        }

        // Production: Check if code was recorded as used recently
        var cacheKey = $"totp_used_code_{contactId}_{code}";
        // In production the presence of the entry alone blocks the code, until the cache expires
        // it after 3 × TotpTimeStep = 90 seconds.
        return await Task.FromResult(_cache.TryGetValue(cacheKey, out _));
    }

    /// <summary>
    /// Records that a TOTP code has been used to prevent replay attacks
    /// </summary>
    private async Task RecordCodeUsageAsync(DbObjectId contactId, string code)
    {
        // Must match the key built in IsCodeRecentlyUsedAsync, or recorded codes would never be
        // found.
        var key = $"totp_used_code_{contactId}_{code}";
        
        // Check if we're in development mode
        var isDevelopment = Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT") == "Development" ||
                           Environment.GetEnvironmentVariable("DOTNET_ENVIRONMENT") == "Development";

        if (isDevelopment)
        {
            // Development: Use much shorter cache time (10 seconds instead of 90)
            // This allows faster testing while still preventing immediate replay
            _cache.Set(key, DateTime.UtcNow, TimeSpan.FromSeconds(10));
        }
        else
        {
            // Production: Cache for 90 seconds (3 * TotpTimeStep)
            _cache.Set(key, DateTime.UtcNow, TimeSpan.FromSeconds(TotpTimeStep * 3));
        }

        await Task.CompletedTask;
    }

    #endregion
}

/// <summary>
/// Result of TOTP setup
/// </summary>
public class TotpSetupResult
{
    /// <summary>
    /// On failure only Error is set; on success SecretKey, QrCodeUri and BackupCodes are filled and
    /// Error stays null.
    /// </summary>
    public bool Success { get; set; }
    public string? Error { get; set; }
    public string? SecretKey { get; set; }
    public string? QrCodeUri { get; set; }
    public List<string>? BackupCodes { get; set; }
}

/// <summary>
/// Result of TOTP validation
/// </summary>
public class TotpValidationResult
{
    public bool IsValid { get; set; }
    public string? Error { get; set; }
    public string? Method { get; set; } // "TOTP" or "BackupCode"
}
