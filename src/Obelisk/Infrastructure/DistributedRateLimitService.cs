/*
 * Implements fixed-window request counting on an IDistributedCache, storing one RateLimitData JSON
 * record per caller key under "rate_limit:{key}". A window opens with the first counted request,
 * and every write sets the cache expiry to the time left in that window. The record therefore
 * vanishes when the window ends, and a missing record means a fresh start. IsRateLimitedAsync is
 * the check-and-count path; the other methods read, bump, overwrite or remove the same record.
 * Errors are logged and turned into permissive or zero results rather than thrown.
 */
using System.Text.Json;
using Microsoft.Extensions.Caching.Distributed;
using TorroZo.Common.Obelisk.Infrastructure;
using Microsoft.Extensions.Logging;

namespace TorroZo.Services.Obelisk.Infrastructure;

public class DistributedRateLimitService : IDistributedRateLimitService
{
    private readonly IDistributedCache _cache;
    private readonly ILogger<DistributedRateLimitService> _logger;
    /// <summary>
    /// Static, so one gate is shared by every instance in the process; IsRateLimitedAsync holds it
    /// around its read-modify-write of a record.
    /// </summary>
    private static readonly SemaphoreSlim _gate = new(1, 1); // one read-count-write at a time

    public DistributedRateLimitService(IDistributedCache cache,
        ILogger<DistributedRateLimitService> logger)
    {
        _cache = cache;
        _logger = logger;
    }

    public async Task<bool> IsRateLimitedAsync(string key, int maxRequests, TimeSpan window,
        CancellationToken cancellationToken = default)
    {
        // Awaited before the try, so a wait cancelled by the token throws without reaching the
        // finally and releasing a slot it never took.
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var rateLimitKey = $"rate_limit:{key}";
            var cachedData = await _cache.GetStringAsync(rateLimitKey, cancellationToken);

            // If no rate limit data exists, create new entry
            if (string.IsNullOrEmpty(cachedData))
            {
                // The first request of a window is counted here. With maxRequests 3, calls within
                // one window return false, false and false, then true on the fourth.
                var data = new RateLimitData
                {
                    Count = 1,
                    WindowStart = DateTime.UtcNow,
                    MaxRequests = maxRequests,
                    Window = window
                };

                var options = new DistributedCacheEntryOptions
                {
                    AbsoluteExpirationRelativeToNow = window
                };

                await _cache.SetStringAsync(rateLimitKey, JsonSerializer.Serialize(data), options, cancellationToken);
                return false; // Not rate limited
            }

            var existingData = JsonSerializer.Deserialize<RateLimitData>(cachedData);
            // A stored JSON literal null gives no data, so the request is allowed and nothing is
            // written.
            if (existingData == null)
                return false;

            // Check if the window has expired
            if (DateTime.UtcNow - existingData.WindowStart > existingData.Window)
            {
                // Reset the window
                existingData.Count = 1;
                // Expiry is judged by the stored Window; the reset then adopts the caller's
                // maxRequests and window for the new window.
                existingData.WindowStart = DateTime.UtcNow;
                existingData.MaxRequests = maxRequests;
                existingData.Window = window;

                var options = new DistributedCacheEntryOptions
                {
                    AbsoluteExpirationRelativeToNow = window
                };

                await _cache.SetStringAsync(rateLimitKey, JsonSerializer.Serialize(existingData), options, cancellationToken);
                return false; // Not rate limited
            }

            // Check if the rate limit has been exceeded
            if (existingData.Count >= maxRequests)
                return true; // Rate limited

            // Increment the counter
            existingData.Count++;

            // Expiry is the time left in the current window. For example, a 60-second window
            // started 20 seconds ago keeps the record for 40 more seconds, so incrementing never
            // extends the window.
            var updateOptions = new DistributedCacheEntryOptions
            {
                AbsoluteExpirationRelativeToNow = existingData.Window - (DateTime.UtcNow - existingData.WindowStart)
            };

            // Only allowed requests reach this write; a rejected one returns earlier without
            // changing Count. The limit compared is always the maxRequests argument, not the
            // stored MaxRequests.
            await _cache.SetStringAsync(rateLimitKey, JsonSerializer.Serialize(existingData), updateOptions, cancellationToken);
            return false; // Not rate limited
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error checking rate limit for key {Key}", key);
            return false; // Allow request if there's an error
        }
        finally
        {
            // Released on every path after the wait succeeded, including early returns and caught
            // exceptions.
            _gate.Release();
        }
    }

    public async Task<int> GetCurrentCountAsync(string key, TimeSpan window,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var rateLimitKey = $"rate_limit:{key}";
            var cachedData = await _cache.GetStringAsync(rateLimitKey, cancellationToken);

            if (string.IsNullOrEmpty(cachedData))
                return 0;

            var existingData = JsonSerializer.Deserialize<RateLimitData>(cachedData);
            if (existingData == null)
                return 0;

            // Check if the window has expired
            if (DateTime.UtcNow - existingData.WindowStart > existingData.Window)
                return 0;

            // A record whose window has passed but which the cache still holds reports 0. The read
            // never deletes or resets it.
            return existingData.Count;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting current count for key {Key}", key);
            return 0;
        }
    }

    public async Task<bool> IncrementCounterAsync(string key, TimeSpan window,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var rateLimitKey = $"rate_limit:{key}";
            var cachedData = await _cache.GetStringAsync(rateLimitKey, cancellationToken);

            // If no rate limit data exists, create new entry
            if (string.IsNullOrEmpty(cachedData))
            {
                // Counts without checking any limit. A record created here leaves MaxRequests at 0
                // until IsRateLimitedAsync or SetRateLimitAsync writes one.
                var data = new RateLimitData
                {
                    Count = 1,
                    WindowStart = DateTime.UtcNow,
                    Window = window
                };

                var options = new DistributedCacheEntryOptions
                {
                    AbsoluteExpirationRelativeToNow = window
                };

                await _cache.SetStringAsync(rateLimitKey, JsonSerializer.Serialize(data), options, cancellationToken);
                return true;
            }

            var existingData = JsonSerializer.Deserialize<RateLimitData>(cachedData);
            if (existingData == null)
                return false;

            // Check if the window has expired
            if (DateTime.UtcNow - existingData.WindowStart > existingData.Window)
            {
                // Reset the window
                existingData.Count = 1;
                // On expiry only the count and start move; the stored Window is kept, so the
                // window argument affects only newly created records.
                existingData.WindowStart = DateTime.UtcNow;
            }
            else
            {
                // Increment the counter
                existingData.Count++;
            }

            var updateOptions = new DistributedCacheEntryOptions
            {
                AbsoluteExpirationRelativeToNow = existingData.Window - (DateTime.UtcNow - existingData.WindowStart)
            };

            await _cache.SetStringAsync(rateLimitKey, JsonSerializer.Serialize(existingData), updateOptions, cancellationToken);
            // True means the record was written, whatever the count now is.
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error incrementing counter for key {Key}", key);
            return false;
        }
    }

    public async Task<bool> ResetCounterAsync(string key,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var rateLimitKey = $"rate_limit:{key}";
            // Removing the record makes the next IsRateLimitedAsync call start a new window at
            // count 1.
            await _cache.RemoveAsync(rateLimitKey, cancellationToken);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error resetting counter for key {Key}", key);
            return false;
        }
    }

    public async Task<Dictionary<string, int>> GetMultipleCountsAsync(List<string> keys, TimeSpan window,
        CancellationToken cancellationToken = default)
    {
        var results = new Dictionary<string, int>();

        // Keys are read one after another. A duplicate key just overwrites its own result, and a
        // failed read shows as 0 because GetCurrentCountAsync swallows errors.
        foreach (var key in keys)
        {
            var count = await GetCurrentCountAsync(key, window, cancellationToken);
            results[key] = count;
        }

        return results;
    }

    public async Task<bool> SetRateLimitAsync(string key, int maxRequests, TimeSpan window,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var rateLimitKey = $"rate_limit:{key}";

            // Overwrites any current count. Starting at 0 means the next IsRateLimitedAsync call
            // sees 0, below any positive limit, and raises it to 1.
            var data = new RateLimitData
            {
                Count = 0,
                WindowStart = DateTime.UtcNow,
                MaxRequests = maxRequests,
                Window = window
            };

            var options = new DistributedCacheEntryOptions
            {
                AbsoluteExpirationRelativeToNow = window
            };

            await _cache.SetStringAsync(rateLimitKey, JsonSerializer.Serialize(data), options, cancellationToken);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error setting rate limit for key {Key}", key);
            return false;
        }
    }

    public async Task<RateLimitInfo> GetRateLimitInfoAsync(string key,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var rateLimitKey = $"rate_limit:{key}";
            var cachedData = await _cache.GetStringAsync(rateLimitKey, cancellationToken);

            if (string.IsNullOrEmpty(cachedData))
            {
                // With no record, the result reports a zero count and limit and an empty window
                // starting now.
                return new RateLimitInfo
                {
                    Key = key,
                    CurrentCount = 0,
                    MaxRequests = 0,
                    Window = TimeSpan.Zero,
                    WindowStart = DateTime.UtcNow
                };
            }

            var data = JsonSerializer.Deserialize<RateLimitData>(cachedData);
            if (data == null)
            {
                // Only Key is set; the other properties keep their defaults.
                return new RateLimitInfo { Key = key };
            }

            var windowEnd = data.WindowStart.Add(data.Window);
            // Same test as elapsed > Window elsewhere, because windowEnd is start plus window. A
            // record past it reports count 0 but still its stored limit and window.
            var isExpired = DateTime.UtcNow > windowEnd;

            return new RateLimitInfo
            {
                Key = key,
                CurrentCount = isExpired ? 0 : data.Count,
                MaxRequests = data.MaxRequests,
                Window = data.Window,
                WindowStart = data.WindowStart
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting rate limit info for key {Key}", key);
            return new RateLimitInfo { Key = key };
        }
    }
}

/// <summary>
/// The JSON shape of each cached record. Every method here round-trips it through JsonSerializer,
/// so renaming a property changes what records already in the cache deserialize into.
/// </summary>
internal class RateLimitData
{
    public int Count { get; set; }
    public DateTime WindowStart { get; set; }
    public int MaxRequests { get; set; }
    public TimeSpan Window { get; set; }
}
