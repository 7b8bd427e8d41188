/*
 * Decides whether a client IP may connect by checking, in order, an allow list, a block list, a
 * first-contact greylist delay and a risk analysis, and returns the first decisive outcome as an
 * IpFilterResult. The allow and block lists are each stored as one JSON array in the distributed
 * cache. Each list is seeded from configuration when its key is absent and rewritten in full on
 * every add or remove. Greylist entries and risk analyses live under per-IP cache keys with their
 * own expiry, so the cache is the only state shared between calls. A Critical analysis feeds back
 * into the block list through AutoBlockIpAsync, and every public method catches exceptions, logs
 * them and returns a neutral value instead of throwing.
 */
using System.Net;
using System.Text.Json;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using TorroZo.Common.Obelisk.Configuration;

namespace TorroZo.Services.Obelisk.Security;

/// <summary>
/// Keeps no mutable data in fields; every list, greylist entry and analysis is read from and
/// written to the injected cache, so instances sharing one cache see the same data.
/// </summary>
public class IpFilteringService : IIpFilteringService
{
    private readonly ILogger<IpFilteringService> _logger;
    private readonly MailServerOptions _options;
    private readonly IDistributedCache _cache;
    private readonly HttpClient _httpClient;

    // Cache keys
    private const string WhitelistCacheKey = "ip_whitelist";
    private const string BlacklistCacheKey = "ip_blacklist";
    /// <summary>
    /// CheckGreylistAsync appends only the IP to this prefix, while AddToGreylistAsync appends the
    /// IP, sender and recipient separated by colons, so the two methods use distinct keys.
    /// </summary>
    private const string GreylistCacheKeyPrefix = "greylist:";
    /// <summary>
    /// This class reads entries under this prefix but never writes them.
    /// </summary>
    private const string IpStatsCacheKeyPrefix = "ip_stats:";
    private const string SecurityAnalysisCacheKeyPrefix = "security_analysis:";
    
    // Cache expiry times
    private static readonly TimeSpan GreylistRetryWindow = TimeSpan.FromHours(4); // an entry outlives the delay by this, so a retry is let through
    /// <summary>
    /// A cached analysis is reused for this long, so a change in an IP's connection stats shows up
    /// in its risk level only after the entry expires.
    /// </summary>
    private static readonly TimeSpan SecurityAnalysisExpiry = TimeSpan.FromHours(6);

    public IpFilteringService(
        ILogger<IpFilteringService> logger,
        IOptions<MailServerOptions> options,
        IDistributedCache cache,
        HttpClient httpClient)
    {
        _logger = logger;
        _options = options.Value;
        _cache = cache;
        _httpClient = httpClient;
    }

    /// <summary>
    /// Runs its steps in a fixed order and returns at the first decisive one. An IP that is on both
    /// lists is allowed because the allow list is checked first, and a blacklisted IP never creates
    /// a greylist entry. Each list step runs only when its flag is true, so a null Security section
    /// skips all three and goes straight to analysis. For example, with greylisting enabled, a new
    /// IP that is on neither list is refused as greylisted on its first call.
    /// </summary>
    public async Task<IpFilterResult> IsIpAllowedAsync(string clientIp, string protocol, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogDebug("Checking IP filtering for {ClientIp} on protocol {Protocol}", clientIp, protocol);

            // Starts empty and each branch fills in only the fields that describe its outcome.
            var result = new IpFilterResult();

            // 1. Check whitelist first (highest priority)
            if (_options.Security?.EnableIpWhitelist == true)
            {
                if (await IsIpWhitelistedAsync(clientIp, cancellationToken))
                {
                    result.IsAllowed = true;
                    result.IsWhitelisted = true;
                    result.Action = IpFilterAction.Allow;
                    result.Reason = "IP is whitelisted";
                    result.RiskLevel = SecurityRiskLevel.Low;
                    return result;
                }
            }

            // 2. Check blacklist
            if (_options.Security?.EnableIpBlacklist == true)
            {
                if (await IsIpBlacklistedAsync(clientIp, cancellationToken))
                {
                    result.IsAllowed = false;
                    result.IsBlacklisted = true;
                    result.Action = IpFilterAction.Block;
                    result.Reason = "IP is blacklisted";
                    result.RiskLevel = SecurityRiskLevel.High;
                    return result;
                }
            }

            // 3. Check greylisting (delay for first-time connections)
            if (_options.Security?.EnableGreylisting == true)
            {
                // This call has side effects: it creates or updates the IP's greylist entry and
                // its attempt count, even though this method only reads ShouldGreylist and
                // TimeRemaining.
                var greylistResult = await CheckGreylistAsync(clientIp, cancellationToken);
                if (greylistResult.ShouldGreylist)
                {
                    result.IsAllowed = false;
                    result.IsGreylisted = true;
                    result.Action = IpFilterAction.Greylist;
                    result.Reason = "IP is greylisted - temporary delay required";
                    // Receives the time still to wait rather than a point in time; with the
                    // default delay, a first connection gets five minutes.
                    result.GreylistExpiryTime = greylistResult.TimeRemaining;
                    result.RiskLevel = SecurityRiskLevel.Low;
                    return result;
                }
            }

            // 4. Analyze IP security
            var analysis = await AnalyzeIpSecurityAsync(clientIp, cancellationToken);
            // The analysis may come from a cache entry up to six hours old, and its risk level is
            // copied to the result whichever branch follows.
            result.RiskLevel = analysis.RiskLevel;

            // 5. Make final decision based on risk level
            if (analysis.RiskLevel == SecurityRiskLevel.Critical)
            {
                result.IsAllowed = false;
                result.Action = IpFilterAction.Block;
                result.Reason = "IP blocked due to critical security risk";
                // This call's result is already Block; the seven-day block-list entry affects
                // later calls, which stop at the block-list step only while EnableIpBlacklist is
                // true.
                await AutoBlockIpAsync(clientIp, "Critical security risk detected", SecurityEventSeverity.Critical, cancellationToken);
            }
            else if (analysis.RiskLevel == SecurityRiskLevel.High)
            {
                result.IsAllowed = true; // Allow but with enhanced monitoring
                result.Action = IpFilterAction.Quarantine;
                result.Reason = "IP allowed but flagged for monitoring due to high risk";
            }
            else
            {
                result.IsAllowed = true;
                result.Action = IpFilterAction.Allow;
                result.Reason = "IP allowed - no security concerns detected";
            }

            _logger.LogInformation("IP filtering result for {ClientIp}: {Action} ({Reason})", 
                clientIp, result.Action, result.Reason);

            return result;
        }
        catch (Exception ex)
        {
            // Any exception that escapes the steps above yields an allowed connection with Unknown
            // risk, so a failure here never refuses a client.
            _logger.LogError(ex, "Error checking IP filtering for {ClientIp}", clientIp);
            
            // On error, default to allowing but with low trust
            return new IpFilterResult
            {
                IsAllowed = true,
                Action = IpFilterAction.Allow,
                Reason = "IP filtering error - allowing connection",
                RiskLevel = SecurityRiskLevel.Unknown
            };
        }
    }

    public async Task<bool> WhitelistIpAsync(string ipAddress, string reason, DateTime? expiresAt = null, CancellationToken cancellationToken = default)
    {
        try
        {
            var whitelist = await GetWhitelistedIpsAsync(cancellationToken);
            
            var entry = new IpListEntry
            {
                IpAddress = ipAddress,
                Reason = reason,
                ExpiresAt = expiresAt,
                AddedBy = "System"
            };

            // Remove any existing entry for this IP
            whitelist.RemoveAll(e => e.IpAddress == ipAddress);
            // Replacing rather than appending means a second call for the same address overwrites
            // the earlier reason and expiry, and a null expiresAt is stored as null.
            whitelist.Add(entry);

            await SaveWhitelistAsync(whitelist, cancellationToken);
            
            _logger.LogInformation("Added IP {IpAddress} to whitelist: {Reason}", ipAddress, reason);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error adding IP {IpAddress} to whitelist", ipAddress);
            return false;
        }
    }

    /// <summary>
    /// Works like WhitelistIpAsync on the block list. AutoBlockIpAsync also writes through here, so
    /// an automatic block replaces any manual entry for the same string, including its expiry.
    /// </summary>
    public async Task<bool> BlacklistIpAsync(string ipAddress, string reason, DateTime? expiresAt = null, CancellationToken cancellationToken = default)
    {
        try
        {
            var blacklist = await GetBlacklistedIpsAsync(cancellationToken);
            
            var entry = new IpListEntry
            {
                IpAddress = ipAddress,
                Reason = reason,
                ExpiresAt = expiresAt,
                AddedBy = "System"
            };

            // Remove any existing entry for this IP
            blacklist.RemoveAll(e => e.IpAddress == ipAddress);
            blacklist.Add(entry);

            await SaveBlacklistAsync(blacklist, cancellationToken);
            
            _logger.LogWarning("Added IP {IpAddress} to blacklist: {Reason}", ipAddress, reason);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error adding IP {IpAddress} to blacklist", ipAddress);
            return false;
        }
    }

    public async Task<bool> RemoveFromWhitelistAsync(string ipAddress, CancellationToken cancellationToken = default)
    {
        try
        {
            var whitelist = await GetWhitelistedIpsAsync(cancellationToken);
            
            var removed = whitelist.RemoveAll(e => e.IpAddress == ipAddress) > 0;
            
            if (removed)
            {
                await SaveWhitelistAsync(whitelist, cancellationToken);
                _logger.LogInformation("Removed IP {IpAddress} from whitelist", ipAddress);
            }

            return removed;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error removing IP {IpAddress} from whitelist", ipAddress);
            return false;
        }
    }

    /// <summary>
    /// Mirrors RemoveFromWhitelistAsync for the block list, including the exact-string match and
    /// the save only when something was removed.
    /// </summary>
    public async Task<bool> RemoveFromBlacklistAsync(string ipAddress, CancellationToken cancellationToken = default)
    {
        try
        {
            var blacklist = await GetBlacklistedIpsAsync(cancellationToken);
            
            var removed = blacklist.RemoveAll(e => e.IpAddress == ipAddress) > 0;
            
            if (removed)
            {
                await SaveBlacklistAsync(blacklist, cancellationToken);
                _logger.LogInformation("Removed IP {IpAddress} from blacklist", ipAddress);
            }

            return removed;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error removing IP {IpAddress} from blacklist", ipAddress);
            return false;
        }
    }

    /// <summary>
    /// Serves the stored list when the key holds non-empty text; otherwise it builds the list from
    /// configuration and saves it. After that first save, the configuration is not read again while
    /// the key exists. An empty configured list is saved as "[]", which is non-empty text, so it
    /// also counts as present on later calls. On an exception it returns an empty list and saves
    /// nothing.
    /// </summary>
    public async Task<List<IpListEntry>> GetWhitelistedIpsAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var cached = await _cache.GetStringAsync(WhitelistCacheKey, cancellationToken);
            if (!string.IsNullOrEmpty(cached))
            {
                var whitelist = JsonSerializer.Deserialize<List<IpListEntry>>(cached);
                if (whitelist != null)
                {
                    // Returns a filtered copy, so inactive entries stay in the store until a later
                    // add or remove saves this filtered form.
                    return whitelist.Where(e => e.IsActive).ToList();
                }
            }

            // Return default whitelist from configuration
            var defaultWhitelist = new List<IpListEntry>();
            if (_options.Security?.WhitelistedIps?.Any() == true)
            {
                foreach (var ip in _options.Security.WhitelistedIps)
                {
                    defaultWhitelist.Add(new IpListEntry
                    {
                        IpAddress = ip,
                        Reason = "Configured in appsettings.json",
                        AddedBy = "Configuration"
                    });
                }
            }

            // Seeds the cache so later reads and the add and remove methods work on the stored
            // copy rather than rebuilding it from configuration.
            await SaveWhitelistAsync(defaultWhitelist, cancellationToken);
            return defaultWhitelist;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting whitelisted IPs");
            return new List<IpListEntry>();
        }
    }

    /// <summary>
    /// Mirrors GetWhitelistedIpsAsync for the block list, including the one-time seeding from
    /// configuration and the empty-list result on error.
    /// </summary>
    public async Task<List<IpListEntry>> GetBlacklistedIpsAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var cached = await _cache.GetStringAsync(BlacklistCacheKey, cancellationToken);
            if (!string.IsNullOrEmpty(cached))
            {
                var blacklist = JsonSerializer.Deserialize<List<IpListEntry>>(cached);
                if (blacklist != null)
                {
                    return blacklist.Where(e => e.IsActive).ToList();
                }
            }

            // Return default blacklist from configuration
            var defaultBlacklist = new List<IpListEntry>();
            if (_options.Security?.BlacklistedIps?.Any() == true)
            {
                foreach (var ip in _options.Security.BlacklistedIps)
                {
                    defaultBlacklist.Add(new IpListEntry
                    {
                        IpAddress = ip,
                        Reason = "Configured in appsettings.json",
                        AddedBy = "Configuration"
                    });
                }
            }

            await SaveBlacklistAsync(defaultBlacklist, cancellationToken);
            return defaultBlacklist;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting blacklisted IPs");
            return new List<IpListEntry>();
        }
    }

    /// <summary>
    /// With the default five-minute delay, a first call at time T stores an entry that expires at
    /// T+4h05m and asks the client to wait five minutes. A call at T+2m raises the count to 2,
    /// reports three minutes remaining, and resets the expiry to 3m+4h, so the entry still ends at
    /// T+4h05m. A call at T+6m passes without rewriting the entry. After T+4h05m the key is gone,
    /// and the next call is treated as a first connection again.
    /// </summary>
    public async Task<GreylistResult> CheckGreylistAsync(string clientIp, CancellationToken cancellationToken = default)
    {
        try
        {
            var greylistKey = GreylistCacheKeyPrefix + clientIp;
            var cached = await _cache.GetStringAsync(greylistKey, cancellationToken);
            
            // Falls back to five minutes when the configured value is null, including when
            // Security itself is null.
            var greylistDelay = _options.Security?.GreylistDelay ?? TimeSpan.FromMinutes(5);

            if (string.IsNullOrEmpty(cached))
            {
                // First time seeing this IP - add to greylist
                var greylistEntry = new GreylistEntry
                {
                    IpAddress = clientIp,
                    FirstSeenAt = DateTime.UtcNow,
                    AttemptCount = 1
                };

                var json = JsonSerializer.Serialize(greylistEntry);
                await _cache.SetStringAsync(greylistKey, json, new DistributedCacheEntryOptions
                {
                    AbsoluteExpirationRelativeToNow = greylistDelay + GreylistRetryWindow
                }, cancellationToken);

                return new GreylistResult
                {
                    ShouldGreylist = true,
                    IsFirstConnection = true,
                    TimeRemaining = greylistDelay,
                    FirstSeenAt = greylistEntry.FirstSeenAt,
                    AttemptCount = 1
                };
            }

            var entry = JsonSerializer.Deserialize<GreylistEntry>(cached);
            // A stored JSON null deserializes to null, and the IP passes without the entry being
            // rewritten.
            if (entry == null)
            {
                return new GreylistResult { ShouldGreylist = false };
            }

            var timeSinceFirst = DateTime.UtcNow - entry.FirstSeenAt;
            
            // The comparison includes equality, so a retry exactly one delay after first contact
            // already passes.
            if (timeSinceFirst >= greylistDelay)
            {
                // Greylist period completed - the entry stays, so the IP passes until it expires
                return new GreylistResult { ShouldGreylist = false };
            }

            // Still in greylist period
            entry.AttemptCount++;
            var updatedJson = JsonSerializer.Serialize(entry);
            // Shrinking the lifetime by the time already waited keeps the entry's absolute end at
            // FirstSeenAt plus the delay plus the retry window, so repeated early retries do not
            // extend it.
            await _cache.SetStringAsync(greylistKey, updatedJson, new DistributedCacheEntryOptions
            {
                AbsoluteExpirationRelativeToNow = greylistDelay - timeSinceFirst + GreylistRetryWindow
            }, cancellationToken);

            return new GreylistResult
            {
                ShouldGreylist = true,
                IsFirstConnection = false,
                TimeRemaining = greylistDelay - timeSinceFirst,
                FirstSeenAt = entry.FirstSeenAt,
                AttemptCount = entry.AttemptCount
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error checking greylist for IP {ClientIp}", clientIp);
            // Any failure, such as unreadable JSON or a cache error, lets the IP pass rather than
            // delaying it.
            return new GreylistResult { ShouldGreylist = false };
        }
    }

    /// <summary>
    /// Writes a fresh entry with a count of 1 under a key built from the IP, sender and recipient,
    /// overwriting any earlier entry for that triple. The entry expires after the delay alone, with
    /// no retry window. CheckGreylistAsync reads only the IP-only key, so these entries do not
    /// change the outcome of IsIpAllowedAsync.
    /// </summary>
    public async Task<bool> AddToGreylistAsync(string clientIp, string senderEmail, string recipientEmail, CancellationToken cancellationToken = default)
    {
        try
        {
            var greylistKey = GreylistCacheKeyPrefix + clientIp + ":" + senderEmail + ":" + recipientEmail;
            var greylistEntry = new GreylistEntry
            {
                IpAddress = clientIp,
                SenderEmail = senderEmail,
                RecipientEmail = recipientEmail,
                FirstSeenAt = DateTime.UtcNow,
                AttemptCount = 1
            };

            var json = JsonSerializer.Serialize(greylistEntry);
            var greylistDelay = _options.Security?.GreylistDelay ?? TimeSpan.FromMinutes(5);

            await _cache.SetStringAsync(greylistKey, json, new DistributedCacheEntryOptions
            {
                AbsoluteExpirationRelativeToNow = greylistDelay
            }, cancellationToken);

            _logger.LogInformation("Added IP {ClientIp} to greylist for sender {SenderEmail} to {RecipientEmail}", 
                clientIp, senderEmail, recipientEmail);
            
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error adding IP {ClientIp} to greylist", clientIp);
            return false;
        }
    }

    /// <summary>
    /// Returns a cached analysis when one exists. Otherwise it loads the connection stats, adds
    /// indicators, derives the risk level and caches the result for six hours. On failure it
    /// returns an Unknown analysis without caching it, so the next call tries again, and
    /// IsIpAllowedAsync treats Unknown like Low and allows the IP.
    /// </summary>
    public async Task<IpSecurityAnalysis> AnalyzeIpSecurityAsync(string clientIp, CancellationToken cancellationToken = default)
    {
        try
        {
            var analysisKey = SecurityAnalysisCacheKeyPrefix + clientIp;
            var cached = await _cache.GetStringAsync(analysisKey, cancellationToken);
            
            if (!string.IsNullOrEmpty(cached))
            {
                var cachedAnalysis = JsonSerializer.Deserialize<IpSecurityAnalysis>(cached);
                if (cachedAnalysis != null)
                {
                    // Returned unchanged, including its original AnalyzedAt and risk level, even
                    // if the stats have changed since then.
                    return cachedAnalysis;
                }
            }

            // Perform new security analysis
            _logger.LogDebug("Performing security analysis for IP {ClientIp}", clientIp);
            
            var analysis = new IpSecurityAnalysis
            {
                IpAddress = clientIp,
                AnalyzedAt = DateTime.UtcNow,
                ConnectionStats = await GetIpConnectionStatsAsync(clientIp, cancellationToken)
            };

            // Perform various security checks
            await PerformSecurityChecksAsync(analysis, cancellationToken);

            // Calculate risk level
            analysis.RiskLevel = DetermineRiskLevel(analysis);

            // Cache the analysis
            var json = JsonSerializer.Serialize(analysis);
            await _cache.SetStringAsync(analysisKey, json, new DistributedCacheEntryOptions
            {
                AbsoluteExpirationRelativeToNow = SecurityAnalysisExpiry
            }, cancellationToken);

            _logger.LogDebug("Security analysis for IP {ClientIp} complete: Risk Level {RiskLevel}", 
                clientIp, analysis.RiskLevel);

            return analysis;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error analyzing IP security for {ClientIp}", clientIp);
            return new IpSecurityAnalysis
            {
                IpAddress = clientIp,
                RiskLevel = SecurityRiskLevel.Unknown
            };
        }
    }

    /// <summary>
    /// Maps severity to a block length: seven days for Critical, one day for High, six hours for
    /// Medium, one hour for Low, and thirty minutes for any other value. For example, a High block
    /// at 14:00 UTC gets an ExpiresAt of 14:00 UTC the next day. The result is whether the
    /// block-list write succeeded, and the warning is logged only on success.
    /// </summary>
    public async Task<bool> AutoBlockIpAsync(string clientIp, string reason, SecurityEventSeverity severity, CancellationToken cancellationToken = default)
    {
        try
        {
            var blockDuration = severity switch
            {
                SecurityEventSeverity.Critical => TimeSpan.FromDays(7),
                SecurityEventSeverity.High => TimeSpan.FromDays(1),
                SecurityEventSeverity.Medium => TimeSpan.FromHours(6),
                SecurityEventSeverity.Low => TimeSpan.FromHours(1),
                _ => TimeSpan.FromMinutes(30)
            };

            var expiresAt = DateTime.UtcNow.Add(blockDuration);
            var autoBlockResult = await BlacklistIpAsync(clientIp, $"Auto-blocked: {reason}", expiresAt, cancellationToken);

            if (autoBlockResult)
            {
                _logger.LogWarning("Auto-blocked IP {ClientIp} for {Duration} due to {Reason} (Severity: {Severity})",
                    clientIp, blockDuration, reason, severity);
            }

            return autoBlockResult;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error auto-blocking IP {ClientIp}", clientIp);
            return false;
        }
    }

    #region Private Methods

    /// <summary>
    /// Matches each entry as an exact address, an equal parsed address or a CIDR range; an empty
    /// list matches nothing.
    /// </summary>
    private async Task<bool> IsIpWhitelistedAsync(string clientIp, CancellationToken cancellationToken)
    {
        var whitelist = await GetWhitelistedIpsAsync(cancellationToken);
        return whitelist.Any(entry => IsIpInRange(clientIp, entry.IpAddress));
    }

    private async Task<bool> IsIpBlacklistedAsync(string clientIp, CancellationToken cancellationToken)
    {
        var blacklist = await GetBlacklistedIpsAsync(cancellationToken);
        return blacklist.Any(entry => IsIpInRange(clientIp, entry.IpAddress));
    }

    private bool IsIpInRange(string clientIp, string rangeOrIp)
    {
        try
        {
            // Simple string comparison for exact match
            if (clientIp == rangeOrIp || (IPAddress.TryParse(clientIp, out var a) && IPAddress.TryParse(rangeOrIp, out var b) && Normalize(a).Equals(Normalize(b))))
            {
                return true;
            }

            // If the client string cannot be parsed, the parse in IsIpInCidrRange throws and is
            // caught there, so the result is false.
            if (rangeOrIp.Contains('/'))
            {
                return IsIpInCidrRange(clientIp, rangeOrIp);
            }

            return false;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error checking if IP {ClientIp} is in range {Range}", clientIp, rangeOrIp);
            return false;
        }
    }

    private bool IsIpInCidrRange(string clientIp, string cidrRange)
    {
        try
        {
            var parts = cidrRange.Split('/');
            // A range without exactly one '/' or with a non-integer prefix does not match.
            if (parts.Length != 2 || !int.TryParse(parts[1], out var prefixLength))
            {
                return false;
            }

            var networkIp = Normalize(IPAddress.Parse(parts[0]));
            var clientIpAddress = Normalize(IPAddress.Parse(clientIp));

            // IPv4 and IPv6: compare the first prefixLength bits
            if (networkIp.AddressFamily == clientIpAddress.AddressFamily)
            {
                var networkBytes = networkIp.GetAddressBytes();
                var clientBytes = clientIpAddress.GetAddressBytes();
                // An out-of-range prefix is clamped, so /40 on IPv4 acts as /32, and a negative
                // prefix acts as /0; with /0 the loop never runs and every address of the same
                // family matches.
                prefixLength = Math.Clamp(prefixLength, 0, networkBytes.Length * 8);

                for (var bit = 0; bit < prefixLength; bit += 8)
                {
                    // When at least eight prefix bits remain, the shift is 0 and the whole byte is
                    // compared; the cast keeps the low eight bits of the shifted int.
                    var mask = (byte)(0xFF << Math.Max(0, 8 - (prefixLength - bit)));
                    if ((networkBytes[bit / 8] & mask) != (clientBytes[bit / 8] & mask))
                        return false;
                }
                return true;
            }

            // After normalization, IPv4 and IPv6 addresses never match each other, but a mapped
            // IPv4 client is still compared against IPv4 ranges.
            return false;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error checking CIDR range {CidrRange} for IP {ClientIp}", cidrRange, clientIp);
            return false;
        }
    }

    // IPv4 clients seen through a dual-mode socket (::ffff:a.b.c.d) are matched as IPv4
    private static IPAddress Normalize(IPAddress ip) => ip.IsIPv4MappedToIPv6 ? ip.MapToIPv4() : ip;

    /// <summary>
    /// Serializes the whole list on every save, so a single change rewrites every entry.
    /// </summary>
    private async Task SaveWhitelistAsync(List<IpListEntry> whitelist, CancellationToken cancellationToken)
    {
        var json = JsonSerializer.Serialize(whitelist);
        await _cache.SetStringAsync(WhitelistCacheKey, json, cancellationToken); // the list's only store: kept without expiry
    }

    private async Task SaveBlacklistAsync(List<IpListEntry> blacklist, CancellationToken cancellationToken)
    {
        var json = JsonSerializer.Serialize(blacklist);
        await _cache.SetStringAsync(BlacklistCacheKey, json, cancellationToken); // the list's only store: kept without expiry
    }

    /// <summary>
    /// Serves the stored stats when present. A new IP gets a fresh object with FirstSeen and
    /// LastSeen set to now, while an error returns a fresh object without those times, so an
    /// analysis can proceed either way.
    /// </summary>
    private async Task<IpConnectionStats> GetIpConnectionStatsAsync(string clientIp, CancellationToken cancellationToken)
    {
        try
        {
            var statsKey = IpStatsCacheKeyPrefix + clientIp;
            var cached = await _cache.GetStringAsync(statsKey, cancellationToken);
            
            if (!string.IsNullOrEmpty(cached))
            {
                var stats = JsonSerializer.Deserialize<IpConnectionStats>(cached);
                if (stats != null)
                {
                    return stats;
                }
            }

            // Return empty stats for new IPs
            return new IpConnectionStats
            {
                FirstSeen = DateTime.UtcNow,
                LastSeen = DateTime.UtcNow
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting connection stats for IP {ClientIp}", clientIp);
            return new IpConnectionStats();
        }
    }

    /// <summary>
    /// Each threshold is strict: 10 failed connections add nothing and 11 add a Medium indicator.
    /// Likewise, 6 authentication failures add a High indicator and 4 rate-limit violations add a
    /// Medium one. These checks produce only Medium and High indicators, and they append to the
    /// analysis's existing SecurityIndicators.
    /// </summary>
    private async Task PerformSecurityChecksAsync(IpSecurityAnalysis analysis, CancellationToken cancellationToken)
    {
        // Check connection patterns
        if (analysis.ConnectionStats.FailedConnections > 10)
        {
            analysis.SecurityIndicators.Add(new SecurityIndicator
            {
                Type = "High Failed Connections",
                Description = $"IP has {analysis.ConnectionStats.FailedConnections} failed connections",
                Severity = SecurityEventSeverity.Medium
            });
        }

        if (analysis.ConnectionStats.AuthenticationFailures > 5)
        {
            analysis.SecurityIndicators.Add(new SecurityIndicator
            {
                Type = "Authentication Failures",
                Description = $"IP has {analysis.ConnectionStats.AuthenticationFailures} authentication failures",
                Severity = SecurityEventSeverity.High
            });
        }

        if (analysis.ConnectionStats.RateLimitViolations > 3)
        {
            analysis.SecurityIndicators.Add(new SecurityIndicator
            {
                Type = "Rate Limit Violations",
                Description = $"IP has {analysis.ConnectionStats.RateLimitViolations} rate limit violations",
                Severity = SecurityEventSeverity.Medium
            });
        }
    }

    /// <summary>
    /// Counts indicators by severity and picks the first level whose rule holds. For example, 6
    /// authentication failures (High) plus 11 failed connections and 4 rate-limit violations (both
    /// Medium) give one High and two Medium indicators, which is High risk. Authentication failures
    /// alone give Medium risk, and two Medium indicators without a High give Low risk.
    /// </summary>
    private SecurityRiskLevel DetermineRiskLevel(IpSecurityAnalysis analysis)
    {
        var criticalIssues = analysis.SecurityIndicators.Count(i => i.Severity == SecurityEventSeverity.Critical);
        var highIssues = analysis.SecurityIndicators.Count(i => i.Severity == SecurityEventSeverity.High);
        var mediumIssues = analysis.SecurityIndicators.Count(i => i.Severity == SecurityEventSeverity.Medium);

        // Neither a Critical indicator nor IsOnThreatList is set by the checks in this class, yet
        // a Critical result makes IsIpAllowedAsync block the IP and add it to the block list.
        if (criticalIssues > 0 || analysis.IsOnThreatList)
        {
            return SecurityRiskLevel.Critical;
        }

        // Two High indicators, or one High indicator with at least two Medium ones, reach High;
        // IsIpAllowedAsync still allows such an IP but marks it Quarantine.
        if (highIssues >= 2 || (highIssues >= 1 && mediumIssues >= 2))
        {
            return SecurityRiskLevel.High;
        }

        if (highIssues >= 1 || mediumIssues >= 3)
        {
            return SecurityRiskLevel.Medium;
        }

        return SecurityRiskLevel.Low;
    }

    #endregion
}
