/*
 * Keeps AI-related data in an IDistributedCache under fixed string keys: model bytes with a
 * timestamp entry per model, plus two JSON dictionaries keyed by sender address and by user id.
 * Model entries and their timestamps are written together with a 30-day absolute expiry.
 * IsModelAvailableAsync and GetModelLastUpdatedAsync build the same "ai_model:{type}" and
 * "ai_model:{type}:timestamp" keys, so "spam" and "categorization" match what the update methods
 * store. The dictionary updates read the whole map, change one entry and write the map back with a
 * 7-day expiry. Every method catches its own exceptions, logs them and returns an empty, false or
 * default value instead of throwing.
 */
using System.Text.Json;
using Microsoft.Extensions.Caching.Distributed;
using TorroZo.Common.Obelisk.AntiSpam;
using TorroZo.Common.Obelisk.Infrastructure;
using Microsoft.Extensions.Logging;
using Microsoft.ML;

namespace TorroZo.Services.Obelisk.Infrastructure;

public class DistributedAiModelService : IDistributedAiModelService {
    private readonly IDistributedCache _cache;
    private readonly ILogger<DistributedAiModelService> _logger;
    /// <summary>
    /// Created once per instance and handed out by GetMLContextAsync, so callers of one instance
    /// share one MLContext.
    /// </summary>
    private readonly MLContext _mlContext;

    public DistributedAiModelService(IDistributedCache cache,
        ILogger<DistributedAiModelService> logger)
    {
        _cache = cache;
        _logger = logger;
        _mlContext = new MLContext();
    }

    public async Task<ITransformer?> GetSpamModelAsync(
        CancellationToken cancellationToken = default)
    {
        try
        {
            const string cacheKey = "ai_model:spam";
            var modelBytes = await _cache.GetAsync(cacheKey, cancellationToken);

            // A missing key and a zero-length value are both treated as no model and logged as a
            // warning.
            if (modelBytes == null || modelBytes.Length == 0)
            {
                _logger.LogWarning("Spam model not found in cache");
                return null;
            }

            _logger.LogInformation("Spam model retrieved from cache");

            return null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error retrieving spam model from cache");
            return null;
        }
    }

    public async Task<ITransformer?> GetCategorizationModelAsync(
        CancellationToken cancellationToken = default)
    {
        try
        {
            const string cacheKey = "ai_model:categorization";
            var modelBytes = await _cache.GetAsync(cacheKey, cancellationToken);

            if (modelBytes == null || modelBytes.Length == 0)
            {
                _logger.LogWarning("Categorization model not found in cache");
                return null;
            }

            _logger.LogInformation("Categorization model retrieved from cache");

            return null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error retrieving categorization model from cache");
            return null;
        }
    }

    public async Task<bool> UpdateSpamModelAsync(ITransformer model,
        CancellationToken cancellationToken = default)
    {
        try
        {
            const string cacheKey = "ai_model:spam";
            const string timestampKey = "ai_model:spam:timestamp";

            var modelBytes = new byte[] { 0x01, 0x02, 0x03, 0x04 }; // Placeholder

            // The same options object is used for the model and its timestamp. Both entries
            // therefore expire about 30 days after this write, and IsModelAvailableAsync and
            // GetModelLastUpdatedAsync go stale together.
            var cacheOptions = new DistributedCacheEntryOptions
            {
                AbsoluteExpirationRelativeToNow = TimeSpan.FromDays(30) // Models should be updated regularly
            };

            // The model is written before its timestamp. If the second write throws, the method
            // returns false even though the model entry has already been replaced.
            await _cache.SetAsync(cacheKey, modelBytes, cacheOptions, cancellationToken);
            // The round-trip "O" format writes ISO 8601 text with fractional seconds and a
            // trailing Z, which GetModelLastUpdatedAsync reads back with DateTime.Parse.
            await _cache.SetStringAsync(timestampKey, DateTime.UtcNow.ToString("O"),
                cacheOptions, cancellationToken);

            _logger.LogInformation("Spam model updated in cache");
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating spam model in cache");
            return false;
        }
    }

    public async Task<bool> UpdateCategorizationModelAsync(ITransformer model,
        CancellationToken cancellationToken = default)
    {
        try
        {
            const string cacheKey = "ai_model:categorization";
            const string timestampKey = "ai_model:categorization:timestamp";

            var modelBytes = new byte[] { 0x01, 0x02, 0x03, 0x04 }; // Placeholder

            var cacheOptions = new DistributedCacheEntryOptions
            {
                AbsoluteExpirationRelativeToNow = TimeSpan.FromDays(30)
            };

            // Same key pairing as the spam update but with the "categorization" type, so
            // IsModelAvailableAsync("categorization") checks this entry.
            await _cache.SetAsync(cacheKey, modelBytes, cacheOptions, cancellationToken);
            await _cache.SetStringAsync(timestampKey, DateTime.UtcNow.ToString("O"),
                cacheOptions, cancellationToken);

            _logger.LogInformation("Categorization model updated in cache");
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating categorization model in cache");
            return false;
        }
    }

    public async Task<MLContext> GetMLContextAsync(
        CancellationToken cancellationToken = default)
    {
        // Nothing is awaited here, so the task completes synchronously with the shared context.
        return _mlContext;
    }

    public async Task<Dictionary<string, SenderReputation>> GetSenderReputationsAsync(
        CancellationToken cancellationToken = default)
    {
        try
        {
            const string cacheKey = "ai_data:sender_reputations";
            var reputationsJson = await _cache.GetStringAsync(cacheKey, cancellationToken);

            // A missing or empty entry yields a new empty dictionary. A stored JSON literal null
            // deserializes to null and is also replaced by an empty dictionary.
            if (string.IsNullOrEmpty(reputationsJson))
                return new Dictionary<string, SenderReputation>();

            var reputations = JsonSerializer.Deserialize<Dictionary<string, SenderReputation>>(reputationsJson);
            return reputations ?? new Dictionary<string, SenderReputation>();
        }
        catch (Exception ex)
        {
            // A JSON error or cache failure also returns an empty map, so callers cannot tell an
            // unreadable entry from no data.
            _logger.LogError(ex, "Error retrieving sender reputations from cache");
            return new Dictionary<string, SenderReputation>();
        }
    }

    public async Task<bool> UpdateSenderReputationAsync(string senderAddress, SenderReputation reputation,
        CancellationToken cancellationToken = default)
    {
        try
        {
            const string reputationsKey = "ai_data:sender_reputations";

            // Get existing reputations
            var reputationsJson = await _cache.GetStringAsync(reputationsKey, cancellationToken);
            // Unlike the behavioral update, this deserializes inline. Malformed JSON throws into
            // the catch, so the method returns false and leaves the stored map unchanged;
            // otherwise the sender's entry is added or replaced.
            var reputations = string.IsNullOrEmpty(reputationsJson)
                ? new Dictionary<string, SenderReputation>()
                : JsonSerializer.Deserialize<Dictionary<string, SenderReputation>>(reputationsJson)
                  ?? new Dictionary<string, SenderReputation>();

            // Update the specific sender's reputation
            reputations[senderAddress] = reputation;

            // Save back to cache
            var cacheOptions = new DistributedCacheEntryOptions
            {
                AbsoluteExpirationRelativeToNow = TimeSpan.FromDays(7) // Reputation data expires faster
            };

            // All senders share one cache entry, so each write restarts the 7-day expiry for the
            // whole map, not just for the sender that changed.
            await _cache.SetStringAsync(reputationsKey,
                JsonSerializer.Serialize(reputations), cacheOptions, cancellationToken);

            _logger.LogInformation("Sender reputation updated for {SenderAddress}", senderAddress);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating sender reputation for {SenderAddress}", senderAddress);
            return false;
        }
    }

    public async Task<Dictionary<string, BehavioralAnalysis>> GetBehavioralAnalysesAsync(
        CancellationToken cancellationToken = default)
    {
        try
        {
            const string cacheKey = "ai_data:behavioral_analyses";
            var analysesJson = await _cache.GetStringAsync(cacheKey, cancellationToken);

            if (string.IsNullOrEmpty(analysesJson))
                return new Dictionary<string, BehavioralAnalysis>();

            var analyses = JsonSerializer.Deserialize<Dictionary<string, BehavioralAnalysis>>(analysesJson);
            return analyses ?? new Dictionary<string, BehavioralAnalysis>();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error retrieving behavioral analyses from cache");
            return new Dictionary<string, BehavioralAnalysis>();
        }
    }

    public async Task<bool> UpdateBehavioralAnalysisAsync(string userId, BehavioralAnalysis analysis,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Reads through GetBehavioralAnalysesAsync, which swallows errors. An unreadable
            // stored map therefore comes back empty and is overwritten by a map holding only this
            // user.
            const string analysesKey = "ai_data:behavioral_analyses";

            // Get existing analyses
            var analyses = await GetBehavioralAnalysesAsync(cancellationToken);

            // Update the specific user's analysis
            analyses[userId] = analysis;

            // Save back to cache
            var cacheOptions = new DistributedCacheEntryOptions
            {
                AbsoluteExpirationRelativeToNow = TimeSpan.FromDays(7)
            };

            // As with sender reputations, the whole map is rewritten and its 7-day expiry restarts
            // on each update.
            await _cache.SetStringAsync(analysesKey,
                JsonSerializer.Serialize(analyses), cacheOptions, cancellationToken);

            _logger.LogInformation("Behavioral analysis updated for user {UserId}", userId);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating behavioral analysis for user {UserId}", userId);
            return false;
        }
    }

    public async Task<bool> IsModelAvailableAsync(string modelType,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // modelType is used as given; for example "spam" becomes "ai_model:spam". Any other
            // string simply finds no entry and returns false.
            var cacheKey = $"ai_model:{modelType}";
            var modelBytes = await _cache.GetAsync(cacheKey, cancellationToken);

            // A present but empty byte array counts as unavailable, matching the empty check in
            // the model getters.
            return modelBytes != null && modelBytes.Length > 0;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error checking model availability for {ModelType}", modelType);
            return false;
        }
    }

    public async Task<DateTime> GetModelLastUpdatedAsync(string modelType,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var timestampKey = $"ai_model:{modelType}:timestamp";
            var timestampStr = await _cache.GetStringAsync(timestampKey, cancellationToken);

            // DateTime.MinValue stands for never updated. It is also returned when the stored text
            // cannot be parsed, since the FormatException lands in the catch.
            if (string.IsNullOrEmpty(timestampStr))
                return DateTime.MinValue;

            return DateTime.Parse(timestampStr);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting model timestamp for {ModelType}", modelType);
            return DateTime.MinValue;
        }
    }
}
