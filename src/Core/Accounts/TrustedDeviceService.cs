/*
 * Keeps a list of trusted devices per contact inside that contact's AuthCredentials record, and
 * only for contacts with two-factor authentication enabled. Registration derives a SHA-256
 * fingerprint from the reported device attributes, issues a random token, keeps only the token's
 * hash, and returns the raw token once to the caller. A later validation needs that same token, a
 * matching fingerprint and an unexpired entry. Every change is made to the loaded credentials in
 * memory and then saved whole with UpdateAsync. Each public method catches exceptions, logs them
 * and returns a failure value instead of throwing.
 */
using TorroZo.Data.Repositories.Core.Accounts;
using TorroZo.Common.Global;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace TorroZo.Services.Core.Accounts;

public class TrustedDeviceService:IOEliteService
{
    private readonly AuthCredentialsRepository _authCredentialsRepository;
    /// <summary>
    /// Expiry is counted from registration or re-registration. Successful validations update
    /// LastUsedUtc but never move ExpiresUtc, so a device in daily use still lapses 30 days after
    /// it was last registered.
    /// </summary>
    private const int TrustedDeviceExpiryDays = 30;
    /// <summary>
    /// This limit is enforced only when a new fingerprint is registered, by dropping the entry with
    /// the earliest CreatedOnUtc to make room.
    /// </summary>
    private const int MaxTrustedDevicesPerUser = 5;

    public TrustedDeviceService(AuthCredentialsRepository authCredentialsRepository, OeCore oeCore)
    {
        _authCredentialsRepository = authCredentialsRepository;
    }

    /// <summary>
    /// Register a device as trusted for a user
    /// </summary>
    public async Task<TrustedDeviceResult> RegisterTrustedDeviceAsync(DbObjectId contactId, DeviceInfo deviceInfo)
    {
        try
        {
            var authCredentials = await _authCredentialsRepository.GetByContactIdAsync(contactId);
            if (authCredentials == null)
            {
                return new TrustedDeviceResult
                {
                    Success = false,
                    Error = "Authentication credentials not found"
                };
            }

            // Only allow trusted devices if TFA is enabled
            if (!authCredentials.TwoFactorEnabled)
            {
                return new TrustedDeviceResult
                {
                    Success = false,
                    Error = "Two-factor authentication must be enabled to register trusted devices"
                };
            }

            // Initialize trusted devices if null
            if (authCredentials.TrustedDevices == null)
            {
                // Lets a first registration work on records that were saved without a list.
                authCredentials.TrustedDevices = [];
            }

            // Generate device fingerprint
            var deviceFingerprint = GenerateDeviceFingerprint(deviceInfo);

            // Check if device already exists
            var existingDevice = authCredentials.TrustedDevices.FirstOrDefault(d =>
                d.DeviceFingerprint == deviceFingerprint);

            // A new token is issued on both paths. Re-registering a known fingerprint therefore
            // replaces its stored hash, and the token the client held before stops validating.
            var deviceToken = GenerateDeviceToken();
            if (existingDevice != null)
            {
                // Update existing device with a new token (the client may have lost the old one)
                existingDevice.DeviceToken = HashDeviceToken(deviceToken);
                existingDevice.LastUsedUtc = DateTime.UtcNow;
                existingDevice.ExpiresUtc = DateTime.UtcNow.AddDays(TrustedDeviceExpiryDays);
                existingDevice.UserAgent = deviceInfo.UserAgent;
                existingDevice.IpAddress = deviceInfo.IpAddress;
            }
            else
            {
                // Clean up expired devices first
                await CleanupExpiredDevicesAsync(authCredentials);

                // Check device limit
                if (authCredentials.TrustedDevices.Count >= MaxTrustedDevicesPerUser)
                {
                    // Remove oldest device
                    var oldestDevice = authCredentials.TrustedDevices.OrderBy(d => d.CreatedOnUtc).First();
                    // Expired entries were removed before counting, so only live devices can be
                    // displaced. With five live devices, the one created earliest is dropped and
                    // the new one brings the count back to five.
                    authCredentials.TrustedDevices.Remove(oldestDevice);
                    OeCore.LogInformation($"Removed oldest trusted device for contact {contactId} due to limit");
                }

                // Create new trusted device
                var trustedDevice = new TorroZo.Common.Security.TrustedDevice()
                {
                    DeviceToken = HashDeviceToken(deviceToken),
                    DeviceFingerprint = deviceFingerprint,
                    DeviceName = deviceInfo.DeviceName ?? "Unknown Device",
                    UserAgent = deviceInfo.UserAgent,
                    IpAddress = deviceInfo.IpAddress,
                    CreatedOnUtc = DateTime.UtcNow,
                    LastUsedUtc = DateTime.UtcNow,
                    ExpiresUtc = DateTime.UtcNow.AddDays(TrustedDeviceExpiryDays)
                };

                // A known fingerprint takes the update branch instead of reaching here, so
                // registration never adds two entries with the same fingerprint.
                authCredentials.TrustedDevices.Add(trustedDevice);

                await _authCredentialsRepository.UpdateAsync(authCredentials);

                OeCore.LogInformation($"New trusted device registered for contact {contactId}");

                // The raw token exists only in this result; the stored copy is its hash. A lost
                // token cannot be recovered, only replaced by registering again.
                return new TrustedDeviceResult
                {
                    Success = true,
                    DeviceToken = deviceToken, // Return unhashed token to client
                    ExpiresUtc = trustedDevice.ExpiresUtc
                };
            }

            // Only the existing-device branch reaches this point, because the new-device branch
            // returns above. Expired entries are not cleaned up on this path.
            await _authCredentialsRepository.UpdateAsync(authCredentials);

            return new TrustedDeviceResult
            {
                Success = true,
                DeviceToken = deviceToken, // Return unhashed token to client
                ExpiresUtc = existingDevice.ExpiresUtc
            };
        }
        catch (Exception ex)
        {
            OeCore.LogError($"Error registering trusted device for contact {contactId}", ex);
            return new TrustedDeviceResult
            {
                Success = false,
                Error = "An error occurred during device registration"
            };
        }
    }

    /// <summary>
    /// Check if a device is trusted for a user
    /// </summary>
    public async Task<bool> IsDeviceTrustedAsync(DbObjectId contactId, string deviceToken, DeviceInfo deviceInfo)
    {
        try
        {
            var authCredentials = await _authCredentialsRepository.GetByContactIdAsync(contactId);
            // Disabling two-factor authentication makes every stored device untrusted without
            // deleting it. Once it is re-enabled, entries that have not expired validate again.
            if (authCredentials?.TrustedDevices == null || !authCredentials.TwoFactorEnabled)
            {
                return false;
            }

            var hashedToken = HashDeviceToken(deviceToken);
            var deviceFingerprint = GenerateDeviceFingerprint(deviceInfo);

            // All three conditions must hold: the hash of the presented token, the fingerprint
            // recomputed from the current DeviceInfo, and an expiry later than now. A change in
            // any fingerprint field, such as a new UserAgent, fails the match even with the right
            // token.
            var trustedDevice = authCredentials.TrustedDevices.FirstOrDefault(d =>
                d.DeviceToken == hashedToken &&
                d.DeviceFingerprint == deviceFingerprint &&
                d.ExpiresUtc > DateTime.UtcNow);

            if (trustedDevice != null)
            {
                // Update last used time and IP
                trustedDevice.LastUsedUtc = DateTime.UtcNow;
                // IpAddress is not part of the fingerprint, so a device keeps its trust on a new
                // network and only the stored address changes.
                trustedDevice.IpAddress = deviceInfo.IpAddress;
                
                // Each successful validation writes the whole credentials record.
                await _authCredentialsRepository.UpdateAsync(authCredentials);

                OeCore.LogInformation($"Trusted device validated for contact {contactId}");
                return true;
            }

            return false;
        }
        catch (Exception ex)
        {
            OeCore.LogError($"Error validating trusted device for contact {contactId}", ex);
            return false;
        }
    }

    /// <summary>
    /// Check if device fingerprint matches (even without token)
    /// </summary>
    public async Task<bool> IsDeviceRecognizedAsync(DbObjectId contactId, DeviceInfo deviceInfo)
    {
        try
        {
            var authCredentials = await _authCredentialsRepository.GetByContactIdAsync(contactId);
            if (authCredentials?.TrustedDevices == null)
            {
                return false;
            }

            var deviceFingerprint = GenerateDeviceFingerprint(deviceInfo);

            // The match uses fingerprint and expiry alone; neither a token nor TwoFactorEnabled is
            // consulted here.
            return authCredentials.TrustedDevices.Any(d =>
                d.DeviceFingerprint == deviceFingerprint &&
                d.ExpiresUtc > DateTime.UtcNow);
        }
        catch (Exception ex)
        {
            OeCore.LogError($"Error checking device recognition for contact {contactId}", ex);
            return false;
        }
    }

    /// <summary>
    /// Get all trusted devices for a user
    /// </summary>
    public async Task<List<TrustedDeviceInfo>> GetTrustedDevicesAsync(DbObjectId contactId)
    {
        try
        {
            var authCredentials = await _authCredentialsRepository.GetByContactIdAsync(contactId);
            if (authCredentials?.TrustedDevices == null)
            {
                return new List<TrustedDeviceInfo>();
            }

            // Cleanup expired devices
            await CleanupExpiredDevicesAsync(authCredentials);
            // The record is saved even when nothing expired, so every listing writes to the
            // repository.
            await _authCredentialsRepository.UpdateAsync(authCredentials);

            // DeviceFingerprint is returned so a caller can pass it to RemoveTrustedDeviceAsync,
            // while token hashes are left out. The most recently used device comes first.
            return authCredentials.TrustedDevices.Select(d => new TrustedDeviceInfo
            {
                DeviceName = d.DeviceName,
                IpAddress = d.IpAddress,
                UserAgent = d.UserAgent,
                CreatedOnUtc = d.CreatedOnUtc,
                LastUsedUtc = d.LastUsedUtc,
                ExpiresUtc = d.ExpiresUtc,
                DeviceFingerprint = d.DeviceFingerprint
            }).OrderByDescending(d => d.LastUsedUtc).ToList();
        }
        catch (Exception ex)
        {
            OeCore.LogError($"Error getting trusted devices for contact {contactId}", ex);
            return new List<TrustedDeviceInfo>();
        }
    }

    /// <summary>
    /// Remove a trusted device
    /// </summary>
    public async Task<bool> RemoveTrustedDeviceAsync(DbObjectId contactId, string deviceFingerprint)
    {
        try
        {
            var authCredentials = await _authCredentialsRepository.GetByContactIdAsync(contactId);
            if (authCredentials?.TrustedDevices == null)
            {
                return false;
            }

            // Registration never adds a second entry for a fingerprint, so the first match is
            // normally the only one.
            var device = authCredentials.TrustedDevices.FirstOrDefault(d => d.DeviceFingerprint == deviceFingerprint);
            if (device != null)
            {
                authCredentials.TrustedDevices.Remove(device);
                await _authCredentialsRepository.UpdateAsync(authCredentials);

                OeCore.LogInformation($"Trusted device removed for contact {contactId}");
                return true;
            }

            // An unknown fingerprint returns false without saving anything.
            return false;
        }
        catch (Exception ex)
        {
            OeCore.LogError($"Error removing trusted device for contact {contactId}", ex);
            return false;
        }
    }

    /// <summary>
    /// Remove all trusted devices for a user
    /// </summary>
    public async Task<bool> RemoveAllTrustedDevicesAsync(DbObjectId contactId)
    {
        try
        {
            var authCredentials = await _authCredentialsRepository.GetByContactIdAsync(contactId);
            if (authCredentials == null)
            {
                return false;
            }

            // This works whether or not a list existed. False comes back only for missing
            // credentials or a caught exception.
            authCredentials.TrustedDevices = [];
            await _authCredentialsRepository.UpdateAsync(authCredentials);

            OeCore.LogInformation($"All trusted devices removed for contact {contactId}");
            return true;
        }
        catch (Exception ex)
        {
            OeCore.LogError($"Error removing all trusted devices for contact {contactId}", ex);
            return false;
        }
    }

    /// <summary>
    /// Null fields become empty strings before joining with '|', so a missing value and an empty
    /// one give the same fingerprint. For example, UserAgent 'UA' with every other field null joins
    /// to 'UA|||||' (six fields, five separators), and its SHA-256 is returned as 44 Base64
    /// characters.
    /// </summary>
    private string GenerateDeviceFingerprint(DeviceInfo deviceInfo)
    {
        // Create a fingerprint based on device characteristics
        var fingerprintSource = string.Join("|", [
            deviceInfo.UserAgent ?? "",
            deviceInfo.DeviceName ?? "",
            deviceInfo.OperatingSystem ?? "",
            deviceInfo.Browser ?? "",
            deviceInfo.ScreenResolution ?? "",
            deviceInfo.TimeZone ?? ""
        ]);

        using var sha256 = SHA256.Create();
        var hashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(fingerprintSource));
        return Convert.ToBase64String(hashBytes);
    }

    private string GenerateDeviceToken()
    {
        using var rng = RandomNumberGenerator.Create();
        var bytes = new byte[32];
        rng.GetBytes(bytes);
        // 32 random bytes Base64-encode to 44 characters ending in one '='. That padding is
        // trimmed to leave 43 characters, and '+' and '/' become '-' and '_' to give a URL-safe
        // token. HashDeviceToken hashes this exact string, so the client must send it back
        // unchanged.
        return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    /// <summary>
    /// Unsalted SHA-256 turns the same token into the same stored value every time, which is what
    /// lets IsDeviceTrustedAsync find the entry by plain equality.
    /// </summary>
    private string HashDeviceToken(string token)
    {
        using var sha256 = SHA256.Create();
        var hashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(token));
        return Convert.ToBase64String(hashBytes);
    }

    private async Task CleanupExpiredDevicesAsync(TorroZo.Common.Security.AuthCredentials authCredentials)
    {
        if (authCredentials.TrustedDevices == null) return;

        // ToList takes a snapshot first, because removing from the list while the Where query
        // still enumerated it would throw. An ExpiresUtc equal to now counts as expired,
        // consistent with the strict greater-than checks used during validation.
        var expiredDevices = authCredentials.TrustedDevices
            .Where(d => d.ExpiresUtc <= DateTime.UtcNow)
            .ToList();

        foreach (var device in expiredDevices)
        {
            // The removals happen in memory only; callers persist them with UpdateAsync.
            authCredentials.TrustedDevices.Remove(device);
        }

        if (expiredDevices.Any())
        {
            OeCore.LogInformation($"Cleaned up {expiredDevices.Count} expired trusted devices");
        }

        await Task.CompletedTask;
    }
}

/// <summary>
/// These attributes are reported by the client. Every one except IpAddress feeds the fingerprint.
/// </summary>
public class DeviceInfo
{
    public string? DeviceName { get; set; }
    public string? UserAgent { get; set; }
    public string? IpAddress { get; set; }
    public string? OperatingSystem { get; set; }
    public string? Browser { get; set; }
    public string? ScreenResolution { get; set; }
    public string? TimeZone { get; set; }
}

/// <summary>
/// Error is filled only on failure; DeviceToken and ExpiresUtc are filled only on success.
/// </summary>
public class TrustedDeviceResult
{
    public bool Success { get; set; }
    public string? Error { get; set; }
    public string? DeviceToken { get; set; }
    public DateTime? ExpiresUtc { get; set; }
}

/// <summary>
/// A listing view of a stored device that carries no token hash.
/// </summary>
public class TrustedDeviceInfo
{
    public string? DeviceName { get; set; }
    public string? IpAddress { get; set; }
    public string? UserAgent { get; set; }
    public DateTime CreatedOnUtc { get; set; }
    public DateTime LastUsedUtc { get; set; }
    public DateTime ExpiresUtc { get; set; }
    public string? DeviceFingerprint { get; set; }
}
