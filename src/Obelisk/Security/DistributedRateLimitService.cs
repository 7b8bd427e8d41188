/*
 * Sliding-window rate limiting and IP blocking kept in an IDistributedCache, so every node sharing
 * the cache sees the same figures. Under "rate_limit:{key}" the cache holds a JSON list of UTC
 * stamps of allowed requests. A check drops stamps older than the window, refuses when the rest
 * reach the limit, and otherwise appends now and writes the list back. Blocks live under
 * "ip_block:{ip}" with their own expiry time. The protocol overload picks a rule, counts under
 * "ip:protocol:action" and, where the rule says so, turns a refusal into a block that refuses
 * every key of that IP.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Caching.Distributed;
using TorroZo.Common.Obelisk.Configuration;

namespace TorroZo.Services.Obelisk.Security
{
    /// <summary>
    /// Distributed rate limiting service for cluster-wide protection
    /// </summary>
    public class DistributedRateLimitService : IDistributedRateLimitService
    {
        private readonly IDistributedCache _cache;
        private readonly ILogger<DistributedRateLimitService> _logger;
        private readonly MailServerOptions _options;
        /// <summary>
        /// Built once in the constructor from InitializeDefaultRules and only read afterwards, by
        /// FindMatchingRule.
        /// </summary>
        private readonly List<RateLimitRule> _rateLimitRules;
        /// <summary>
        /// Static, so all instances in the process share the one slot, and checks of different keys
        /// also wait for each other.
        /// </summary>
        private static readonly SemaphoreSlim _gate = new(1, 1); // one read-count-write at a time

        public DistributedRateLimitService(
            IDistributedCache cache,
            ILogger<DistributedRateLimitService> logger,
            IOptions<MailServerOptions> options)
        {
            _cache = cache;
            _logger = logger;
            _options = options.Value;
            _rateLimitRules = InitializeDefaultRules();
        }

        /// <summary>
        /// Core sliding-window check; the protocol overload and IsRateLimitedAsync both end up
        /// here. Example: limit 3 per minute, stored stamps 70s, 40s and 10s old: the 70s stamp is
        /// dropped and two remain, so the request is allowed, now is appended and RemainingRequests
        /// is 3 - 3 = 0; a further call within the next 20s sees three stamps and is refused.
        /// </summary>
        public async Task<RateLimitResult> IsAllowedAsync(string key, int maxRequests, TimeSpan window, CancellationToken cancellationToken = default)
        {
            // The wait sits outside the try, so a cancelled wait throws to the caller and the
            // finally never releases a slot that was not taken.
            await _gate.WaitAsync(cancellationToken);
            try
            {
                // Check for IP blocking
                var blockResult = await CheckIpBlockedAsync(key, cancellationToken);
                // A blocked IP is refused before its counter is read, and the refused attempt is
                // not recorded.
                if (blockResult.IsBlocked)
                {
                    return blockResult;
                }

                // The prefix keeps counters apart from the ip_block: entries held in the same
                // cache.
                var rateLimitKey = $"rate_limit:{key}";

                var cachedData = await _cache.GetStringAsync(rateLimitKey, cancellationToken);
                RateLimitData currentData;

                if (!string.IsNullOrEmpty(cachedData))
                {
                    // A stored JSON null yields a fresh empty list; malformed JSON throws and ends
                    // in the catch below.
                    currentData = JsonSerializer.Deserialize<RateLimitData>(cachedData) ?? new RateLimitData();
                }
                else
                {
                    currentData = new RateLimitData();
                }

                var now = DateTime.UtcNow;
                // A stamp exactly one window old is dropped as well, because the filter keeps only
                // stamps strictly later than windowStart.
                var windowStart = now.Subtract(window);

                // Remove old requests outside the window
                currentData.Requests = currentData.Requests
                    .Where(r => r > windowStart)
                    .ToList();

                // Refused requests are not appended, so a client retrying past the limit does not
                // push its own reset further out. With maxRequests of zero or less the list can be
                // empty here, Min throws, and the catch below answers with an allowed result.
                if (currentData.Requests.Count >= maxRequests)
                {
                    _logger.LogWarning("Rate limit exceeded for key {Key}: {CurrentRequests}/{MaxRequests} in {Window}",
                        key, currentData.Requests.Count, maxRequests, window);

                    // ResetTime is the time until the oldest counted stamp ages out: with a
                    // 1-minute window and the oldest stamp 40 seconds old it is 20 seconds.
                    return new RateLimitResult
                    {
                        IsAllowed = false,
                        RemainingRequests = 0,
                        TotalRequests = maxRequests,
                        ResetTime = window.Subtract(TimeSpan.FromTicks(now.Subtract(currentData.Requests.Min()).Ticks)),
                        DenialReason = "Rate limit exceeded",
                        IsBlocked = false
                    };
                }

                // Add current request
                currentData.Requests.Add(now);

                // Store updated data
                var serializedData = JsonSerializer.Serialize(currentData);
                // Each allowed request rewrites the entry and restarts this expiry, so an active
                // key stays cached while an idle one is dropped 5 minutes after its last window
                // ends.
                var expiration = window.Add(TimeSpan.FromMinutes(5)); // Keep data longer than window for cleanup

                await _cache.SetStringAsync(rateLimitKey, serializedData,
                    new DistributedCacheEntryOptions { AbsoluteExpirationRelativeToNow = expiration },
                    cancellationToken);

                // Counted after the append, so the request just allowed is included: the 10th of
                // 10 leaves 0 remaining.
                var remainingRequests = maxRequests - currentData.Requests.Count;
                var resetTime = currentData.Requests.Count > 0 ? currentData.Requests.Min() : now;
                // After the append the list holds at least now, so this is the window minus the
                // age of the oldest stamp, which is the full window for a key's first request.
                var timeUntilReset = window.Subtract(TimeSpan.FromTicks(now.Subtract(resetTime).Ticks));

                _logger.LogDebug("Rate limit check for key {Key}: {CurrentRequests}/{MaxRequests}, {RemainingRequests} remaining",
                    key, currentData.Requests.Count, maxRequests, remainingRequests);

                return new RateLimitResult
                {
                    IsAllowed = true,
                    RemainingRequests = remainingRequests,
                    TotalRequests = maxRequests,
                    ResetTime = timeUntilReset,
                    IsBlocked = false
                };
            }
            catch (Exception ex)
            {
                // Cancellation inside the try, cache failures and malformed JSON all land here,
                // and the request is still allowed.
                _logger.LogError(ex, "Error checking rate limit for key {Key}", key);
                // On error, allow the request but log the issue
                return new RateLimitResult
                {
                    IsAllowed = true,
                    RemainingRequests = 0,
                    TotalRequests = maxRequests,
                    DenialReason = "Rate limit service error"
                };
            }
            finally
            {
                // The finally runs on every exit from the try, including the early return for a
                // blocked IP, so the single slot is freed each time.
                _gate.Release();
            }
        }

        /// <summary>
        /// Applies the rule for one protocol/action pair to one client IP. Example: SMTP LOGIN
        /// allows 10 per minute with blocking on; the 11th attempt within a minute is refused, the
        /// IP is blocked for 30 minutes, and until then the inner check refuses every key beginning
        /// with that IP, whatever its protocol or action.
        /// </summary>
        public async Task<RateLimitResult> IsAllowedAsync(string clientIp, string protocol, string action, CancellationToken cancellationToken = default)
        {
            try
            {
                // Find the applicable rate limit rule
                var rule = FindMatchingRule(protocol, action);
                if (rule == null)
                {
                    // Default rule if no specific rule found
                    rule = new RateLimitRule
                    {
                        Protocol = protocol,
                        Action = action,
                        MaxRequests = _options.Security?.MaxConnectionsPerIp ?? 10,
                        Window = _options.Security?.RateLimitWindow ?? TimeSpan.FromMinutes(1),
                        BlockOnExceed = _options.Security?.EnableRateLimiting ?? true,
                        BlockDuration = TimeSpan.FromMinutes(15)
                    };
                }

                // The IP comes first so CheckIpBlockedAsync can take it back out of the key; the
                // protocol and action give each pair its own counter.
                var key = $"{clientIp}:{protocol}:{action}";
                // The gate is held only during this call, so the block below is written after the
                // gate has been released.
                var result = await IsAllowedAsync(key, rule.MaxRequests, rule.Window, cancellationToken);

                // Handle IP blocking if rate limit exceeded and blocking is enabled
                if (!result.IsAllowed && rule.BlockOnExceed && !result.IsBlocked)
                {
                    await BlockIpAsync(clientIp, rule.BlockDuration, $"Rate limit exceeded for {protocol}:{action}", cancellationToken);
                    
                    result.IsBlocked = true;
                    // The full rule duration, since the block has only just begun.
                    result.BlockExpiryTime = rule.BlockDuration;
                    result.DenialReason = "IP blocked due to rate limit violation";
                    
                    _logger.LogWarning("IP {ClientIp} blocked for {Duration} due to rate limit violation on {Protocol}:{Action}",
                        clientIp, rule.BlockDuration, protocol, action);
                }

                return result;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error checking protocol rate limit for {ClientIp} {Protocol}:{Action}", clientIp, protocol, action);
                // Errors that escape the inner check, such as a cancelled wait for its gate, end
                // here, and the request is allowed.
                return new RateLimitResult
                {
                    IsAllowed = true,
                    RemainingRequests = 0,
                    TotalRequests = 0,
                    DenialReason = "Rate limit service error"
                };
            }
        }

        /// <summary>
        /// Read-only view of a counter: it takes no gate and writes nothing back, and the count
        /// depends on the window passed here. Example: 1-minute window and valid stamps 40s and 10s
        /// old give CurrentRequests 2, WindowStart 40s ago and WindowReset 20s from now; with no
        /// valid stamps both bounds start at now.
        /// </summary>
        public async Task<RateLimitStatus> GetStatusAsync(string key, TimeSpan window, CancellationToken cancellationToken = default)
        {
            try
            {
                var rateLimitKey = $"rate_limit:{key}";
                var cachedData = await _cache.GetStringAsync(rateLimitKey, cancellationToken);
                RateLimitData currentData;

                if (!string.IsNullOrEmpty(cachedData))
                {
                    currentData = JsonSerializer.Deserialize<RateLimitData>(cachedData) ?? new RateLimitData();
                }
                else
                {
                    currentData = new RateLimitData();
                }

                var now = DateTime.UtcNow;
                var windowStart = now.Subtract(window);

                // Remove old requests outside the window
                var validRequests = currentData.Requests.Where(r => r > windowStart).ToList();

                var windowReset = validRequests.Count > 0
                    ? validRequests.Min()
                    : now;

                return new RateLimitStatus
                {
                    CurrentRequests = validRequests.Count,
                    WindowStart = windowReset,
                    WindowReset = windowReset.Add(window),
                    IsLimitExceeded = false
                };
            }
            catch (Exception ex)
            {
                // On any error the status reports an empty window starting now.
                _logger.LogError(ex, "Error getting rate limit status for key {Key}", key);
                return new RateLimitStatus
                {
                    CurrentRequests = 0,
                    WindowStart = DateTime.UtcNow,
                    WindowReset = DateTime.UtcNow.Add(window),
                    IsLimitExceeded = false
                };
            }
        }

        /// <summary>
        /// Deleting the entry clears every counted stamp for the key, so the next check starts from
        /// zero; an IP block lives under its own key and stays in place.
        /// </summary>
        public async Task<bool> ResetAsync(string key, CancellationToken cancellationToken = default)
        {
            try
            {
                var rateLimitKey = $"rate_limit:{key}";
                await _cache.RemoveAsync(rateLimitKey, cancellationToken);

                _logger.LogInformation("Rate limit reset for key {Key}", key);
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error resetting rate limit for key {Key}", key);
                return false;
            }
        }

        /// <summary>
        /// Writes or replaces the block for one IP. ExpiresAt decides when IsIpBlockedAsync stops
        /// reporting it; the cache entry outlives that by 5 minutes and is deleted by the first
        /// check made after ExpiresAt.
        /// </summary>
        public async Task<bool> BlockIpAsync(string clientIp, TimeSpan duration, string reason, CancellationToken cancellationToken = default)
        {
            try
            {
                var blockKey = $"ip_block:{clientIp}";
                var blockData = new IpBlockData
                {
                    BlockedAt = DateTime.UtcNow,
                    ExpiresAt = DateTime.UtcNow.Add(duration),
                    Reason = reason,
                    ClientIp = clientIp
                };

                var serializedData = JsonSerializer.Serialize(blockData);

                await _cache.SetStringAsync(blockKey, serializedData,
                    new DistributedCacheEntryOptions
                    {
                        AbsoluteExpirationRelativeToNow = duration.Add(TimeSpan.FromMinutes(5))
                    },
                    cancellationToken);

                _logger.LogWarning("IP {ClientIp} blocked for {Duration}. Reason: {Reason}", clientIp, duration, reason);
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error blocking IP {ClientIp}", clientIp);
                return false;
            }
        }

        /// <summary>
        /// A missing, null or expired entry means not blocked, and an expired entry is deleted on
        /// the spot, so blocks are cleared when next checked. Errors, including a cache outage,
        /// answer false.
        /// </summary>
        public async Task<bool> IsIpBlockedAsync(string clientIp, CancellationToken cancellationToken = default)
        {
            try
            {
                var blockKey = $"ip_block:{clientIp}";
                var cachedData = await _cache.GetStringAsync(blockKey, cancellationToken);

                if (string.IsNullOrEmpty(cachedData))
                {
                    return false;
                }

                var blockData = JsonSerializer.Deserialize<IpBlockData>(cachedData);
                if (blockData == null)
                {
                    return false;
                }

                // The comparison is strict, so at exactly ExpiresAt the IP still counts as
                // blocked.
                var isExpired = DateTime.UtcNow > blockData.ExpiresAt;
                if (isExpired)
                {
                    // Block has expired, remove it
                    await _cache.RemoveAsync(blockKey, cancellationToken);
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error checking if IP {ClientIp} is blocked", clientIp);
                return false;
            }
        }

        /// <summary>
        /// Removes the block at once, whatever time it had left; counters under rate_limit: are
        /// untouched.
        /// </summary>
        public async Task<bool> UnblockIpAsync(string clientIp, CancellationToken cancellationToken = default)
        {
            try
            {
                var blockKey = $"ip_block:{clientIp}";
                await _cache.RemoveAsync(blockKey, cancellationToken);

                _logger.LogInformation("IP {ClientIp} unblocked", clientIp);
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error unblocking IP {ClientIp}", clientIp);
                return false;
            }
        }

        private async Task<RateLimitResult> CheckIpBlockedAsync(string key, CancellationToken cancellationToken)
        {
            // Extract IP from key if it's an IP-based key
            var parts = key.Split(':');
            if (parts.Length > 0)
            {
                // A key that is itself an IP, IPv6 included, is taken whole before either
                // splitting rule applies.
                var ipPart = IPAddress.TryParse(key, out _) ? key : parts.Length > 3 ? string.Join(':', parts[..^2]) : parts[0]; // IPv6 keys hold ':' too
                
                // Check if the first part looks like an IP address
                if (IPAddress.TryParse(ipPart, out _))
                {
                    // IsIpBlockedAsync may delete an expired entry here, in which case the check
                    // falls through to the allowed result.
                    var isBlocked = await IsIpBlockedAsync(ipPart, cancellationToken);
                    if (isBlocked)
                    {
                        var blockKey = $"ip_block:{ipPart}";
                        // The entry is read a second time for its reason and expiry; if it
                        // vanished in between, the default reason and a zero expiry are reported.
                        var cachedData = await _cache.GetStringAsync(blockKey, cancellationToken);
                        var blockData = !string.IsNullOrEmpty(cachedData) ? JsonSerializer.Deserialize<IpBlockData>(cachedData) : null;

                        // A remainder that has turned negative since the block check is clamped to
                        // zero below.
                        var expiryTime = blockData?.ExpiresAt != null 
                            ? blockData.ExpiresAt.Subtract(DateTime.UtcNow)
                            : TimeSpan.Zero;

                        return new RateLimitResult
                        {
                            IsAllowed = false,
                            IsBlocked = true,
                            DenialReason = blockData?.Reason ?? "IP address is blocked",
                            BlockExpiryTime = expiryTime > TimeSpan.Zero ? expiryTime : TimeSpan.Zero,
                            RemainingRequests = 0,
                            TotalRequests = 0
                        };
                    }
                }
            }

            return new RateLimitResult
            {
                IsAllowed = true,
                IsBlocked = false
            };
        }

        /// <summary>
        /// Rules are chosen by specificity: exact protocol and action, then the protocol with
        /// action "*", then "*" with the action, then "*" for both; within a tier the first match
        /// in list order wins. Names compare case-insensitively, while "*" must match literally.
        /// Example: ("imap", "login") gets the IMAP LOGIN rule of 15 per minute; ("IMAP", "SEARCH")
        /// finds no IMAP wildcard and no SEARCH rule, so it falls to the global 60 per minute.
        /// </summary>
        private RateLimitRule? FindMatchingRule(string protocol, string action)
        {
            // Find exact match first
            var exactMatch = _rateLimitRules.FirstOrDefault(r =>
                r.Protocol.Equals(protocol, StringComparison.OrdinalIgnoreCase) &&
                r.Action.Equals(action, StringComparison.OrdinalIgnoreCase));

            if (exactMatch != null)
                return exactMatch;

            // Find protocol match with wildcard action
            var protocolMatch = _rateLimitRules.FirstOrDefault(r =>
                r.Protocol.Equals(protocol, StringComparison.OrdinalIgnoreCase) &&
                r.Action == "*");

            if (protocolMatch != null)
                return protocolMatch;

            // Find action match with wildcard protocol
            var actionMatch = _rateLimitRules.FirstOrDefault(r =>
                r.Protocol == "*" &&
                r.Action.Equals(action, StringComparison.OrdinalIgnoreCase));

            if (actionMatch != null)
                return actionMatch;

            // Find global wildcard rule
            return _rateLimitRules.FirstOrDefault(r =>
                r.Protocol == "*" && r.Action == "*");
        }

        /// <summary>
        /// True when the request was refused. An allowed call is counted like any other check, and
        /// errors inside the check read as not limited.
        /// </summary>
        public async Task<bool> IsRateLimitedAsync(string key, int maxRequests, TimeSpan window, CancellationToken cancellationToken = default)
        {
            var result = await IsAllowedAsync(key, maxRequests, window, cancellationToken);
            return !result.IsAllowed;
        }

        /// <summary>
        /// Rules with BlockOnExceed false leave BlockDuration at zero, which is read only for
        /// blocking rules. Each protocol/action pair appears once, so list order does not change
        /// which rule FindMatchingRule returns.
        /// </summary>
        private List<RateLimitRule> InitializeDefaultRules()
        {
            return new List<RateLimitRule>
            {
                // SMTP rate limits
                new RateLimitRule
                {
                    Protocol = "SMTP",
                    Action = "CONNECT",
                    MaxRequests = 30,
                    Window = TimeSpan.FromMinutes(1),
                    BlockOnExceed = true,
                    BlockDuration = TimeSpan.FromMinutes(15)
                },
                new RateLimitRule
                {
                    Protocol = "SMTP",
                    Action = "LOGIN",
                    MaxRequests = 10,
                    Window = TimeSpan.FromMinutes(1),
                    BlockOnExceed = true,
                    BlockDuration = TimeSpan.FromMinutes(30)
                },
                new RateLimitRule
                {
                    Protocol = "SMTP",
                    Action = "SEND",
                    MaxRequests = 100,
                    Window = TimeSpan.FromMinutes(1),
                    BlockOnExceed = false
                },

                // IMAP rate limits
                new RateLimitRule
                {
                    Protocol = "IMAP",
                    Action = "CONNECT",
                    MaxRequests = 50,
                    Window = TimeSpan.FromMinutes(1),
                    BlockOnExceed = true,
                    BlockDuration = TimeSpan.FromMinutes(15)
                },
                new RateLimitRule
                {
                    Protocol = "IMAP",
                    Action = "LOGIN",
                    MaxRequests = 15,
                    Window = TimeSpan.FromMinutes(1),
                    BlockOnExceed = true,
                    BlockDuration = TimeSpan.FromMinutes(30)
                },
                new RateLimitRule
                {
                    Protocol = "IMAP",
                    Action = "FETCH",
                    MaxRequests = 200,
                    Window = TimeSpan.FromMinutes(1),
                    BlockOnExceed = false
                },

                // HTTP rate limits
                new RateLimitRule
                {
                    Protocol = "HTTP",
                    Action = "REQUEST",
                    MaxRequests = 100,
                    Window = TimeSpan.FromMinutes(1),
                    BlockOnExceed = false
                },
                new RateLimitRule
                {
                    Protocol = "HTTP",
                    Action = "LOGIN",
                    MaxRequests = 10,
                    Window = TimeSpan.FromMinutes(1),
                    BlockOnExceed = true,
                    BlockDuration = TimeSpan.FromMinutes(30)
                },

                // Global default rule
                new RateLimitRule
                {
                    Protocol = "*",
                    Action = "*",
                    MaxRequests = 60,
                    Window = TimeSpan.FromMinutes(1),
                    BlockOnExceed = false
                }
            };
        }
    }

    /// <summary>
    /// Stored form of a counter: UTC stamps of allowed requests, appended in call order and pruned
    /// to the window on each check.
    /// </summary>
    internal class RateLimitData
    {
        public List<DateTime> Requests { get; set; } = new List<DateTime>();
    }

    /// <summary>
    /// Stored form of a block; ExpiresAt decides whether the block still holds and Reason becomes
    /// the denial reason.
    /// </summary>
    internal class IpBlockData
    {
        public DateTime BlockedAt { get; set; }
        public DateTime ExpiresAt { get; set; }
        public string Reason { get; set; } = string.Empty;
        public string ClientIp { get; set; } = string.Empty;
    }
}
