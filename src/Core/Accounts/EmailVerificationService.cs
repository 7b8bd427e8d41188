/*
 * Issues email-verification tokens for contacts and checks them. SendEmailVerificationAsync
 * creates auth credentials if absent, stores only a SHA-256 hash of a fresh random token with a
 * 24-hour expiry, and has EmailNotificationService mail the raw token in a link. VerifyEmailAsync
 * hashes the token it receives and looks the record up by that hash. Sending is limited in the
 * memory cache to 3 verification emails per address per hour, with a 5-minute cooldown for
 * resends, on top of EmailNotificationService's own limits. Failures are logged and returned as
 * false or as an unsuccessful result.
 */
using TorroZo.Common.Global;
using TorroZo.Common.Security;
using TorroZo.Common.Core.Accounts;
using TorroZo.Data.Repositories.Core.Accounts;
using Microsoft.Extensions.Caching.Memory;
using System.Security.Cryptography;

namespace TorroZo.Services.Core.Accounts;

public class EmailVerificationService : IOEliteService
{
    private readonly AuthCredentialsRepository _authCredentialsRepository;
    private readonly ContactService _contactService;
    private readonly EmailNotificationService _emailNotificationService;
    private readonly IMemoryCache _cache;

    public EmailVerificationService(
        AuthCredentialsRepository authCredentialsRepository,
        ContactService contactService,
        EmailNotificationService emailNotificationService,
        IMemoryCache cache,
        OeCore oeCore)
    {
        _authCredentialsRepository = authCredentialsRepository;
        _contactService = contactService;
        _emailNotificationService = emailNotificationService;
        _cache = cache;
    }

    /// <summary>
    /// Returns true without sending when the email is already confirmed, so true means either sent
    /// or nothing to do. The hash and expiry are saved before the email goes out, so even a failed
    /// send replaces the stored hash, and a link from an earlier email no longer matches.
    /// </summary>
    public async Task<bool> SendEmailVerificationAsync(DbObjectId contactId, string verificationBaseUrl)
    {
        try
        {
            var contact = await _contactService.GetContactAsync(contactId);
            if (contact == null)
            {
                OeCore.LogError($"Contact not found for verification: {contactId}");
                return false;
            }

            var authCredentials = await _authCredentialsRepository.GetByContactIdAsync(contactId);
            if (authCredentials?.EmailConfirmed == true)
            {
                OeCore.LogInformation($"Email already verified for contact {contactId}");
                return true; // Already verified
            }

            // Check rate limiting (max 3 attempts per hour)
            if (!await CanSendVerificationEmailAsync(contact.PrimaryEmail))
            {
                OeCore.LogWarning($"Email verification rate limited for {contact.PrimaryEmail}");
                return false;
            }

            // Ensure authentication credentials exist
            if (authCredentials == null)
            {
                // Records created here start unconfirmed with LockoutEnabled set, and the record
                // CreateAsync returns is used from this point on.
                authCredentials = new AuthCredentials
                {
                    ContactId = contactId,
                    EmailConfirmed = false,
                    LockoutEnabled = true
                };
                authCredentials = await _authCredentialsRepository.CreateAsync(authCredentials);
            }

            // Generate secure verification token
            var verificationToken = GenerateSecureToken();
            var tokenExpiryTime = DateTime.UtcNow.AddHours(24); // 24 hour expiry as required

            // Store token with expiry
            authCredentials.EmailVerificationToken = HashToken(verificationToken);
            authCredentials.EmailVerificationExpiresUtc = tokenExpiryTime;
            await _authCredentialsRepository.UpdateAsync(authCredentials);

            // Build verification URL
            var verificationUrl = verificationBaseUrl.TrimEnd('/') + "/verify-email";

            // Send email
            var emailSent = await _emailNotificationService.SendEmailVerificationAsync(contact, verificationToken, verificationUrl);

            // Only a delivered email counts toward the 3-per-hour limit and starts the resend
            // cooldown; a refusal by EmailNotificationService records nothing here.
            if (emailSent)
            {
                // Record attempt for rate limiting
                await RecordVerificationEmailSentAsync(contact.PrimaryEmail);
                OeCore.LogInformation($"Email verification sent to {contact.PrimaryEmail}");
            }

            return emailSent;
        }
        catch (Exception ex)
        {
            OeCore.LogError($"Error sending email verification for contact {contactId}", ex);
            return false;
        }
    }

    /// <summary>
    /// The checks run in order: unknown hash, then expiry, then already confirmed. A successful
    /// verification clears the hash, so reusing the same link later is reported as an invalid
    /// token, not as already verified.
    /// </summary>
    public async Task<EmailVerificationResult> VerifyEmailAsync(string verificationToken)
    {
        try
        {
            // Find credentials by hashed token
            var hashedToken = HashToken(verificationToken);
            var authCredentials = await FindByVerificationTokenAsync(hashedToken);

            if (authCredentials == null)
            {
                OeCore.LogWarning("Invalid email verification token used");
                return new EmailVerificationResult { Success = false, Error = "Invalid verification token" };
            }

            // The expiry is nullable, and a null value makes this comparison false, so a record
            // with a hash but no expiry is not treated as expired.
            if (authCredentials.EmailVerificationExpiresUtc < DateTime.UtcNow)
            {
                OeCore.LogWarning($"Expired email verification token used for contact {authCredentials.ContactId}");
                return new EmailVerificationResult { Success = false, Error = "Verification token has expired" };
            }

            if (authCredentials.EmailConfirmed)
            {
                OeCore.LogInformation($"Email already verified for contact {authCredentials.ContactId}");
                return new EmailVerificationResult { Success = true, AlreadyVerified = true };
            }

            // Verify email and clear verification token
            authCredentials.EmailConfirmed = true;
            authCredentials.EmailVerificationToken = null;
            authCredentials.EmailVerificationExpiresUtc = null;
            await _authCredentialsRepository.UpdateAsync(authCredentials);

            // Loaded only for the log line; a missing contact leaves the address blank there and
            // does not change the result.
            var contact = await _contactService.GetContactAsync(authCredentials.ContactId);
            OeCore.LogInformation($"Email verified successfully for contact {authCredentials.ContactId} ({contact?.PrimaryEmail})");

            return new EmailVerificationResult { Success = true };
        }
        catch (Exception ex)
        {
            OeCore.LogError("Error verifying email", ex);
            return new EmailVerificationResult { Success = false, Error = "An error occurred during verification" };
        }
    }

    /// <summary>
    /// Applies the 5-minute cooldown and then delegates to SendEmailVerificationAsync. That method
    /// loads the contact again and enforces the 3-per-hour limit, so a resend must pass both
    /// checks.
    /// </summary>
    public async Task<bool> ResendEmailVerificationAsync(DbObjectId contactId, string verificationBaseUrl)
    {
        try
        {
            var contact = await _contactService.GetContactAsync(contactId);
            if (contact == null)
                return false;

            var authCredentials = await _authCredentialsRepository.GetByContactIdAsync(contactId);
            if (authCredentials?.EmailConfirmed == true)
            {
                return true; // Already verified
            }

            // Check rate limiting
            if (!await CanResendVerificationEmailAsync(contact.PrimaryEmail))
            {
                OeCore.LogWarning($"Email verification resend rate limited for {contact.PrimaryEmail}");
                return false;
            }

            return await SendEmailVerificationAsync(contactId, verificationBaseUrl);
        }
        catch (Exception ex)
        {
            OeCore.LogError($"Error resending email verification for contact {contactId}", ex);
            return false;
        }
    }

    public async Task<bool> IsEmailVerifiedAsync(DbObjectId contactId)
    {
        try
        {
            var authCredentials = await _authCredentialsRepository.GetByContactIdAsync(contactId);
            return authCredentials?.EmailConfirmed == true;
        }
        catch (Exception ex)
        {
            OeCore.LogError($"Error checking email verification status for contact {contactId}", ex);
            return false;
        }
    }

    /// <summary>
    /// Any exception is reported as ContactFound false, the same as a missing contact.
    /// </summary>
    public async Task<EmailVerificationStatus> GetEmailVerificationStatusAsync(DbObjectId contactId)
    {
        try
        {
            var contact = await _contactService.GetContactAsync(contactId);
            if (contact == null)
            {
                return new EmailVerificationStatus { ContactFound = false };
            }

            var authCredentials = await _authCredentialsRepository.GetByContactIdAsync(contactId);
            if (authCredentials == null)
            {
                return new EmailVerificationStatus
                {
                    ContactFound = true,
                    Email = contact.PrimaryEmail,
                    IsVerified = false,
                    VerificationPending = false
                };
            }

            // Pending needs both a stored hash and an expiry still in the future; a null expiry
            // compares false.
            var verificationPending = !string.IsNullOrEmpty(authCredentials.EmailVerificationToken) && 
                                     authCredentials.EmailVerificationExpiresUtc > DateTime.UtcNow;

            return new EmailVerificationStatus
            {
                ContactFound = true,
                Email = contact.PrimaryEmail,
                IsVerified = authCredentials.EmailConfirmed,
                VerificationPending = verificationPending,
                TokenExpiresUtc = authCredentials.EmailVerificationExpiresUtc
            };
        }
        catch (Exception ex)
        {
            OeCore.LogError($"Error getting email verification status for contact {contactId}", ex);
            return new EmailVerificationStatus { ContactFound = false };
        }
    }

    public async Task<bool> SendPhoneVerificationAsync(DbObjectId contactId, string phoneNumber)
    {
        OeCore.LogInformation($"Phone verification requested for contact {contactId}, phone: {phoneNumber}");
        return await Task.FromResult(false); // Not implemented yet
    }

    public async Task<bool> VerifyPhoneAsync(DbObjectId contactId, string verificationCode)
    {
        OeCore.LogInformation($"Phone verification attempted for contact {contactId}");
        return await Task.FromResult(false); // Not implemented yet
    }

    /// <summary>
    /// 32 random bytes encode to 44 base64 characters ending in one '=', which is trimmed to leave
    /// 43. Swapping '+' and '/' for '-' and '_' gives the URL alphabet, so the token fits the
    /// ?token= query without percent-encoding.
    /// </summary>
    private string GenerateSecureToken()
    {
        using var rng = RandomNumberGenerator.Create();
        var tokenBytes = new byte[32];
        rng.GetBytes(tokenBytes);
        return Convert.ToBase64String(tokenBytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    /// <summary>
    /// SHA-256 over the UTF-8 bytes, returned as 44 characters of standard base64 with padding. The
    /// same input always gives the same output, which lets VerifyEmailAsync find the record.
    /// </summary>
    private string HashToken(string token)
    {
        using var sha256 = SHA256.Create();
        var hashBytes = sha256.ComputeHash(System.Text.Encoding.UTF8.GetBytes(token));
        return Convert.ToBase64String(hashBytes);
    }

    private async Task<AuthCredentials?> FindByVerificationTokenAsync(string hashedToken)
    {
        return await _authCredentialsRepository.GetByEmailVerificationTokenAsync(hashedToken);
    }

    /// <summary>
    /// Counts like EmailNotificationService but under its own key prefix and a limit of 3 per hour.
    /// The lock here is on the cached list itself, and an absent key means no recorded sends.
    /// </summary>
    private async Task<bool> CanSendVerificationEmailAsync(string email)
    {
        // Check hourly limit (max 3 emails per hour)
        var hourlyKey = $"email_verification_attempts_{email.ToLowerInvariant()}";
        if (_cache.TryGetValue(hourlyKey, out List<DateTime>? hourlyAttempts))
        {
            var hourAgo = DateTime.UtcNow.AddHours(-1);
            int recentCount;
            lock (hourlyAttempts!)
            {
                hourlyAttempts.RemoveAll(time => time < hourAgo);
                recentCount = hourlyAttempts.Count;
            }
            
            if (recentCount >= 3)
            {
                return false;
            }
        }

        return await Task.FromResult(true);
    }

    /// <summary>
    /// The key expires after 30 minutes, after which its absence also allows a resend. For example,
    /// a last send 4 minutes ago gives 4 &lt; 5, so the resend is refused.
    /// </summary>
    private async Task<bool> CanResendVerificationEmailAsync(string email)
    {
        // Check resend cooldown (5 minute minimum between resends)
        var resendKey = $"email_verification_last_sent_{email.ToLowerInvariant()}";
        if (_cache.TryGetValue(resendKey, out DateTime lastSent))
        {
            var timeSinceLastSent = DateTime.UtcNow - lastSent;
            if (timeSinceLastSent.TotalMinutes < 5)
            {
                return false;
            }
        }

        return await Task.FromResult(true);
    }

    /// <summary>
    /// Sets the list again with a one-hour relative expiration, which restarts its lifetime on
    /// every send; old times are dropped only by the pruning in CanSendVerificationEmailAsync.
    /// </summary>
    private async Task RecordVerificationEmailSentAsync(string email)
    {
        var emailLower = email.ToLowerInvariant();
        var now = DateTime.UtcNow;

        // Record for hourly rate limiting
        var hourlyKey = $"email_verification_attempts_{emailLower}";
        if (!_cache.TryGetValue(hourlyKey, out List<DateTime>? hourlyAttempts))
        {
            hourlyAttempts = new List<DateTime>();
        }
        lock (hourlyAttempts!)
        {
            hourlyAttempts.Add(now);
        }
        _cache.Set(hourlyKey, hourlyAttempts, TimeSpan.FromHours(1));

        // Record for resend cooldown
        var resendKey = $"email_verification_last_sent_{emailLower}";
        _cache.Set(resendKey, now, TimeSpan.FromMinutes(30));
        
        await Task.CompletedTask;
    }
}

// Supporting classes for email verification
public class EmailVerificationResult
{
    public bool Success { get; set; }
    /// <summary>
    /// True only with Success, when the token matched a record that was already confirmed.
    /// </summary>
    public bool AlreadyVerified { get; set; }
    public string? Error { get; set; }
}

public class EmailVerificationStatus
{
    public bool ContactFound { get; set; }
    public string? Email { get; set; }
    public bool IsVerified { get; set; }
    public bool VerificationPending { get; set; }
    /// <summary>
    /// Copied from the record even when already past, so a value can be present while
    /// VerificationPending is false.
    /// </summary>
    public DateTime? TokenExpiresUtc { get; set; }
}
