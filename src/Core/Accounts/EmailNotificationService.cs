/*
 * Renders HTML emails for password resets, email verification and security alerts, and delivers
 * them over SMTP with per-address rate limits. Each public Send method builds a body from the
 * contact and its arguments, logs, and passes it to SendEmailAsync. SendEmailAsync asks
 * CanSendEmailAsync first, reads SMTP settings from environment variables, sends, and calls
 * RecordEmailSentAsync only after the send succeeds. The rate-limit state is a pair of lists of
 * UTC send times per lower-cased address, one hourly and one daily, kept in the injected memory
 * cache and touched only under one static lock. The three Send methods and SendEmailAsync log
 * exceptions and return false instead of throwing.
 */
using TorroZo.Common.Core.Accounts;
using TorroZo.Common.Global;
using Microsoft.Extensions.Caching.Memory;
using System.Net;
using System.Net.Mail;

namespace TorroZo.Services.Core.Accounts;

public class EmailNotificationService : IOEliteService
{
    /// <summary>
    /// Holds the per-address send-time lists in process memory, so counts start over when the
    /// process restarts.
    /// </summary>
    private readonly IMemoryCache _cache;
    /// <summary>
    /// Static, so every instance in the process waits on the same lock. The cached lists are
    /// changed in place, and this lock keeps a prune in CanSendEmailAsync and an append in
    /// RecordEmailSentAsync from running on one list at the same time.
    /// </summary>
    private static readonly object _rateLimitLock = new();

    public EmailNotificationService(IMemoryCache cache, OeCore oeCore)
    {
        _cache = cache;
    }

    /// <summary>
    /// Returns false when SendEmailAsync refuses or fails the send and also when building the body
    /// throws; in each case the reason goes only to the log.
    /// </summary>
    public async Task<bool> SendPasswordResetEmailAsync(Contact contact, string resetToken, string resetUrl)
    {
        try
        {
            var subject = "Reset Your Password";
            var htmlContent = GeneratePasswordResetEmail(contact, resetToken, resetUrl);
            
            OeCore.LogInformation($"Password reset email for {contact.PrimaryEmail}");
            
            return await SendEmailAsync(contact.PrimaryEmail, subject, htmlContent);
        }
        catch (Exception ex)
        {
            OeCore.LogError($"Failed to send password reset email to {contact.PrimaryEmail}", ex);
            return false;
        }
    }

    private string GeneratePasswordResetEmail(Contact contact, string resetToken, string resetUrl)
    {
        // First and last name are joined by a space and trimmed, so a missing part leaves no stray
        // space: FirstName "Ana" with a null LastName gives "Ana". The name is HTML-encoded
        // because it goes into markup.
        var customerName = WebUtility.HtmlEncode($"{contact.FirstName} {contact.LastName}".Trim());
        // The token is appended with a literal "?token=", so resetUrl is expected to carry no
        // query string of its own. The whole link is HTML-encoded for both the href and the
        // visible copy.
        var resetLink = WebUtility.HtmlEncode($"{resetUrl}?token={resetToken}");
        // This value is only written into the text; nothing here sets or checks when the token
        // actually expires.
        var expiryMinutes = 15; // 15 minutes expiry as required
        
        return $@"
<!DOCTYPE html>
<html>
<head>
    <meta charset='utf-8'>
    <title>Reset Your Password</title>
</head>
<body style='font-family: Arial, sans-serif; max-width: 600px; margin: 0 auto;'>
    <div style='background-color: #f8f9fa; padding: 20px; border-radius: 8px;'>
        <h2 style='color: #333; margin-bottom: 20px;'>Password Reset Request</h2>

        <p>Hi {customerName},</p>

        <p>We received a request to reset your password. Click the button below to set a new password:</p>

        <div style='text-align: center; margin: 30px 0;'>
            <a href='{resetLink}'
               style='background-color: #007bff; color: white; padding: 12px 30px;
                      text-decoration: none; border-radius: 5px; display: inline-block;'>
                Reset Password
            </a>
        </div>

        <p><strong>This link will expire in {expiryMinutes} minutes.</strong></p>

        <p>If you didn't request this password reset, you can safely ignore this email.
           Your password will remain unchanged.</p>

        <div style='margin-top: 30px; padding-top: 20px; border-top: 1px solid #ddd;
                    font-size: 12px; color: #666;'>
            <p>For security reasons, please do not share this email with anyone.</p>
            <p>If you're having trouble clicking the button, copy and paste this URL into your browser:</p>
            <p style='word-break: break-all;'>{resetLink}</p>
        </div>
    </div>
</body>
</html>";
    }

    public async Task<bool> SendEmailVerificationAsync(Contact contact, string verificationToken, string verificationUrl)
    {
        try
        {
            var subject = "Verify Your Email Address";
            var htmlContent = GenerateEmailVerificationEmail(contact, verificationToken, verificationUrl);
            
            OeCore.LogInformation($"Email verification for {contact.PrimaryEmail}");
            
            return await SendEmailAsync(contact.PrimaryEmail, subject, htmlContent);
        }
        catch (Exception ex)
        {
            OeCore.LogError($"Failed to send email verification to {contact.PrimaryEmail}", ex);
            return false;
        }
    }

    private string GenerateEmailVerificationEmail(Contact contact, string verificationToken, string verificationUrl)
    {
        var customerName = WebUtility.HtmlEncode($"{contact.FirstName} {contact.LastName}".Trim());
        // Builds the link the same way as the reset email. The 24-hour wording in the body matches
        // the expiry that EmailVerificationService stores for the token.
        var verificationLink = WebUtility.HtmlEncode($"{verificationUrl}?token={verificationToken}");
        
        return $@"
<!DOCTYPE html>
<html>
<head>
    <meta charset='utf-8'>
    <title>Verify Your Email Address</title>
</head>
<body style='font-family: Arial, sans-serif; max-width: 600px; margin: 0 auto;'>
    <div style='background-color: #f8f9fa; padding: 20px; border-radius: 8px;'>
        <h2 style='color: #333; margin-bottom: 20px;'>Welcome! Please verify your email</h2>

        <p>Hi {customerName},</p>

        <p>Thank you for creating your account. To complete your registration, please verify your email address by clicking the button below:</p>

        <div style='text-align: center; margin: 30px 0;'>
            <a href='{verificationLink}'
               style='background-color: #28a745; color: white; padding: 12px 30px;
                      text-decoration: none; border-radius: 5px; display: inline-block;'>
                Verify Email Address
            </a>
        </div>

        <p>This verification link will expire in 24 hours.</p>

        <p>If you didn't create this account, you can safely ignore this email.</p>

        <div style='margin-top: 30px; padding-top: 20px; border-top: 1px solid #ddd;
                    font-size: 12px; color: #666;'>
            <p>If you're having trouble clicking the button, copy and paste this URL into your browser:</p>
            <p style='word-break: break-all;'>{verificationLink}</p>
        </div>
    </div>
</body>
</html>";
    }

    /// <summary>
    /// alertType and details are free text from the caller and appear in the email only after HTML
    /// encoding.
    /// </summary>
    public async Task<bool> SendSecurityAlertAsync(Contact contact, string alertType, string details)
    {
        try
        {
            var subject = "Security Alert";
            var htmlContent = GenerateSecurityAlertEmail(contact, alertType, details);
            
            OeCore.LogInformation($"Security alert sent to {contact.PrimaryEmail}: {alertType}");
            
            return await SendEmailAsync(contact.PrimaryEmail, subject, htmlContent);
        }
        catch (Exception ex)
        {
            OeCore.LogError($"Failed to send security alert to {contact.PrimaryEmail}", ex);
            return false;
        }
    }

    private string GenerateSecurityAlertEmail(Contact contact, string alertType, string details)
    {
        var customerName = WebUtility.HtmlEncode($"{contact.FirstName} {contact.LastName}".Trim());
        var timestamp = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss UTC");
        var alertTypeText = WebUtility.HtmlEncode(alertType);
        // Lower-cased with the current culture because it reads inside the sentence "We detected
        // ... on your account". A null alertType throws here, and SendSecurityAlertAsync then
        // returns false.
        var alertTypeLowerText = WebUtility.HtmlEncode(alertType.ToLower());
        var detailsText = WebUtility.HtmlEncode(details);
        
        return $@"
<!DOCTYPE html>
<html>
<head>
    <meta charset='utf-8'>
    <title>Security Alert</title>
</head>
<body style='font-family: Arial, sans-serif; max-width: 600px; margin: 0 auto;'>
    <div style='background-color: #fff3cd; padding: 20px; border-radius: 8px; border-left: 4px solid #ffc107;'>
        <h2 style='color: #856404; margin-bottom: 20px;'>🔔 Security Alert</h2>

        <p>Hi {customerName},</p>

        <p>We detected {alertTypeLowerText} on your account:</p>

        <div style='background-color: #f8f9fa; padding: 15px; border-radius: 5px; margin: 20px 0;'>
            <p><strong>Alert Type:</strong> {alertTypeText}</p>
            <p><strong>Time:</strong> {timestamp}</p>
            <p><strong>Details:</strong> {detailsText}</p>
        </div>

        <p>If this was you, you can safely ignore this email. If you don't recognize this activity,
           please secure your account immediately by changing your password.</p>

        <div style='margin-top: 30px; padding-top: 20px; border-top: 1px solid #ddd;
                    font-size: 12px; color: #666;'>
            <p>This is an automated security notification. Please do not reply to this email.</p>
        </div>
    </div>
</body>
</html>";
    }

    /// <summary>
    /// The order matters. The rate check runs before any SMTP work, and the send is recorded only
    /// after SendMailAsync completes without throwing, so refused or failed attempts never count
    /// against the address's limits.
    /// </summary>
    private async Task<bool> SendEmailAsync(string toEmail, string subject, string htmlContent)
    {
        try
        {
            // Check rate limits first
            if (!await CanSendEmailAsync(toEmail, subject))
            {
                OeCore.LogWarning($"Email rate limited for {toEmail}");
                return false;
            }

            // Get SMTP configuration from environment variables
            var smtpConfig = GetSmtpConfiguration();
            // GetSmtpConfiguration returns null only when a set variable fails to parse; missing
            // variables fall back to defaults.
            if (smtpConfig == null)
            {
                OeCore.LogError("SMTP configuration not found");
                return false;
            }

            using var client = new System.Net.Mail.SmtpClient(smtpConfig.Host, smtpConfig.Port)
            {
                Credentials = new System.Net.NetworkCredential(smtpConfig.Username, smtpConfig.Password),
                EnableSsl = smtpConfig.EnableSsl,
                Timeout = 30000 // 30 seconds timeout
            };

            using var mailMessage = new System.Net.Mail.MailMessage
            {
                From = new System.Net.Mail.MailAddress(smtpConfig.FromEmail, smtpConfig.FromName),
                Subject = subject,
                Body = htmlContent,
                IsBodyHtml = true
            };
            
            // An empty or malformed recipient throws here. The general catch turns that into
            // false, and nothing is recorded for rate limiting.
            mailMessage.To.Add(toEmail);

            await client.SendMailAsync(mailMessage);
            
            // Log successful send and record for rate limiting
            await RecordEmailSentAsync(toEmail, subject);
            OeCore.LogInformation($"Email successfully sent to {toEmail} with subject: {subject}");
            
            return true;
        }
        catch (System.Net.Mail.SmtpException smtpEx)
        {
            // SmtpException is caught first so that its status code reaches the log; every other
            // exception falls through to the next catch.
            OeCore.LogError($"SMTP error sending email to {toEmail}: {smtpEx.StatusCode} - {smtpEx.Message}", smtpEx);
            return false;
        }
        catch (Exception ex)
        {
            OeCore.LogError($"Failed to send email to {toEmail}", ex);
            return false;
        }
    }

    /// <summary>
    /// Read again on every send. Each missing variable gets a default: host localhost, port 587,
    /// SSL on, empty credentials. A set but unparsable SMTP_PORT or SMTP_ENABLE_SSL (for example
    /// "abc", or "1", since bool.Parse accepts only true or false in any letter case) throws, and
    /// the catch returns null.
    /// </summary>
    private SmtpConfiguration? GetSmtpConfiguration()
    {
        try
        {
            // Load from environment variables
            return new SmtpConfiguration
            {
                Host = Environment.GetEnvironmentVariable("SMTP_HOST") 
                    ?? "localhost",
                
                Port = int.Parse(
                    Environment.GetEnvironmentVariable("SMTP_PORT") 
                    ?? "587"), // Default SMTP port
                
                Username = Environment.GetEnvironmentVariable("SMTP_USERNAME") 
                    ?? "",
                
                Password = Environment.GetEnvironmentVariable("SMTP_PASSWORD") 
                    ?? "",
                
                EnableSsl = bool.Parse(
                    Environment.GetEnvironmentVariable("SMTP_ENABLE_SSL") 
                    ?? "true"),
                
                FromEmail = Environment.GetEnvironmentVariable("SMTP_FROM_EMAIL") 
                    ?? "noreply@mailer.example",
                
                FromName = Environment.GetEnvironmentVariable("SMTP_FROM_NAME") 
                    ?? "TorroZo System"
            };
        }
        catch (Exception ex)
        {
            OeCore.LogError("Error loading SMTP configuration", ex);
            return null;
        }
    }

    /// <summary>
    /// Refuses when the address already has 10 or more recorded sends in the last hour or 50 or
    /// more in the last day. A missing cache key means nothing has been recorded, so the send is
    /// allowed. Pruning changes the cached list itself. For example, with 10 hourly entries of
    /// which 2 are older than an hour, RemoveAll leaves 8 and the send is allowed.
    /// </summary>
    public async Task<bool> CanSendEmailAsync(string emailAddress, string emailType)
    {
        // Differently cased spellings of one address share one set of counters.
        var email = emailAddress.ToLowerInvariant();
        
        lock (_rateLimitLock)
        {
            // Check hourly limit (max 10 emails per hour)
            var hourlyKey = $"email_rate_limit_hourly_{email}";
            if (_cache.TryGetValue(hourlyKey, out List<DateTime>? hourlyAttempts))
            {
                var hourAgo = DateTime.UtcNow.AddHours(-1);
                hourlyAttempts!.RemoveAll(time => time < hourAgo);
            
                if (hourlyAttempts.Count >= 10)
                {
                    OeCore.LogWarning($"Hourly email rate limit exceeded for {emailAddress}");
                    return false;
                }
            }

            // Check daily limit (max 50 emails per day)
            var dailyKey = $"email_rate_limit_daily_{email}";
            // Checked even when the hourly key is absent, because the hourly entry can expire
            // while the daily entry still holds times.
            if (_cache.TryGetValue(dailyKey, out List<DateTime>? dailyAttempts))
            {
                var dayAgo = DateTime.UtcNow.AddDays(-1);
                dailyAttempts!.RemoveAll(time => time < dayAgo);
            
                if (dailyAttempts.Count >= 50)
                {
                    OeCore.LogWarning($"Daily email rate limit exceeded for {emailAddress}");
                    return false;
                }
            }
        }

        return await Task.FromResult(true);
    }

    /// <summary>
    /// Appends the current UTC time to both lists and writes them back. Each Set uses an expiration
    /// relative to now, so the entry's lifetime restarts with every send. For example, sends at
    /// 10:00 and 10:40 keep the hourly list until 11:40, and the 10:00 time is removed only by the
    /// pruning in CanSendEmailAsync.
    /// </summary>
    public async Task RecordEmailSentAsync(string emailAddress, string emailType)
    {
        var email = emailAddress.ToLowerInvariant();
        var now = DateTime.UtcNow;
        
        lock (_rateLimitLock)
        {
            // Record hourly attempt
            var hourlyKey = $"email_rate_limit_hourly_{email}";
            if (!_cache.TryGetValue(hourlyKey, out List<DateTime>? hourlyAttempts))
            {
                hourlyAttempts = new List<DateTime>();
            }
            hourlyAttempts!.Add(now);
            _cache.Set(hourlyKey, hourlyAttempts, TimeSpan.FromHours(1));
        
            // Record daily attempt
            var dailyKey = $"email_rate_limit_daily_{email}";
            if (!_cache.TryGetValue(dailyKey, out List<DateTime>? dailyAttempts))
            {
                dailyAttempts = new List<DateTime>();
            }
            dailyAttempts!.Add(now);
            // Same pattern for the daily list with a one-day lifetime; nothing prunes it here, so
            // it can hold times older than a day until the next check.
            _cache.Set(dailyKey, dailyAttempts, TimeSpan.FromDays(1));
        }

        await Task.CompletedTask;
    }
}

/// <summary>
/// GetSmtpConfiguration assigns all seven properties, so these initializers matter only for
/// instances built without setting them.
/// </summary>
public class SmtpConfiguration
{
    public string Host { get; set; } = string.Empty;
    public int Port { get; set; } = 587;
    public string Username { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public bool EnableSsl { get; set; } = true;
    public string FromEmail { get; set; } = string.Empty;
    public string FromName { get; set; } = string.Empty;
}
