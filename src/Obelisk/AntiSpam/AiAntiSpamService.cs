/*
 * Scores e-mail with ML.NET classifiers learned from user feedback, plus simple rule checks.
 * LearnFromFeedbackAsync stores each verdict as a SpamTrainingSample. UpdateModelAsync reloads all
 * samples, trains a spam model and, where the data holds both classes, phishing and marketing
 * models, then swaps them in together. Until a run produces the spam model, _models is empty,
 * every scan returns no probabilities and ClassifyEmailAsync returns Unknown. Subject plus body
 * text is the single input for both training and scanning, and the reputation and behaviour scores
 * are counts over the same stored samples.
 */
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.ML;
using Microsoft.ML.Data;
using TorroZo.Common.Obelisk.AntiSpam;
using TorroZo.Common.Obelisk.Configuration;
using TorroZo.Common.Obelisk.Email;
using TorroZo.Data.Repositories;

namespace TorroZo.Services.Obelisk.AntiSpam;

/// <summary>
/// AI spam checks on ML.NET: binary classifiers (spam, phishing, marketing — each trained once both labels exist) over the
/// featurized message text, trained by UpdateModelAsync from the labelled samples LearnFromFeedbackAsync stores in MongoDB
/// </summary>
public class AiAntiSpamService : IAiAntiSpamService
{
    /// <summary>
    /// Takes http or https links up to whitespace, a quote or an angle bracket, so a link inside an
    /// HTML attribute stops at its closing quote.
    /// </summary>
    private static readonly Regex UrlRegex = new(@"https?://[^\s""'<>]+", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Matched as case-insensitive substrings, so "won" also fires inside "wonderful" and "bank"
    /// inside "banking".
    /// </summary>
    private static readonly string[] SpamKeywords =
        { "free", "winner", "won", "prize", "urgent", "click here", "act now", "limited time", "viagra", "lottery",
          "verify your account", "password", "bank", "wire transfer", "bitcoin", "unsubscribe", "offer", "discount" };

    private readonly DbCentre _dbCentre;
    private readonly AntiSpamOptions _options;
    private readonly ILogger<AiAntiSpamService> _logger;
    /// <summary>
    /// A fixed seed makes training repeatable for the same samples in the same order.
    /// </summary>
    private readonly MLContext _mlContext = new(seed: 1);
    /// <summary>
    /// Replaced whole by UpdateModelAsync and never changed in place, so a scan enumerating the old
    /// dictionary is not disturbed by a retrain.
    /// </summary>
    private Dictionary<string, ITransformer> _models = new();
    /// <summary>
    /// Both describe the last successful training only; a failed run leaves them as they were.
    /// </summary>
    private int _trainingSamples;
    private DateTime? _lastTraining;

    public AiAntiSpamService(DbCentre dbCentre, IOptions<AntiSpamOptions> options, ILogger<AiAntiSpamService> logger)
    {
        _dbCentre = dbCentre;
        _options = options.Value;
        _logger = logger;
    }

    public Task<AiSpamScanResult> ScanEmailAsync(EmailMessage email, CancellationToken cancellationToken = default) =>
        ScanEmailAsync(ContentOf(email), cancellationToken);

    /// <summary>
    /// Runs every trained model on the same text and records its probability under the model's
    /// label, so the result holds zero to three entries: spam, phishing and marketing.
    /// </summary>
    public Task<AiSpamScanResult> ScanEmailAsync(string emailContent, CancellationToken cancellationToken = default)
    {
        var result = new AiSpamScanResult();
        foreach (var (label, model) in _models)
        {
            // A new prediction engine per model and call, disposed after use; prediction engines
            // are not thread-safe, and this singleton can be scanned concurrently.
            using var engine = _mlContext.Model.CreatePredictionEngine<SpamText, SpamPrediction>(model);
            result.Probabilities[label] = engine.Predict(new SpamText { Content = emailContent }).Probability;
        }
        return Task.FromResult(result);
    }

    /// <summary>
    /// The spam cut-off is a fixed 0.5 while phishing and marketing use configured thresholds; a
    /// missing label reads as probability 0.
    /// </summary>
    public async Task<bool> IsSpamAsync(EmailMessage email, CancellationToken cancellationToken = default) =>
        (await GetSpamProbabilitiesAsync(email, cancellationToken)).GetValueOrDefault("spam") >= 0.5;

    public async Task<bool> IsPhishingAsync(EmailMessage email, CancellationToken cancellationToken = default) =>
        (await GetSpamProbabilitiesAsync(email, cancellationToken)).GetValueOrDefault("phishing") >= _options.Ai.PhishingThreshold;

    public async Task<bool> IsMarketingAsync(EmailMessage email, CancellationToken cancellationToken = default) =>
        (await GetSpamProbabilitiesAsync(email, cancellationToken)).GetValueOrDefault("marketing") >= _options.Ai.MarketingThreshold;

    public async Task<SpamType> ClassifyEmailAsync(EmailMessage email, CancellationToken cancellationToken = default)
    {
        // One scan serves all three checks here, whereas each Is* method runs its own scan.
        var p = await GetSpamProbabilitiesAsync(email, cancellationToken);
        if (p.Count == 0) return SpamType.Unknown;
        // Phishing wins over marketing, and both over plain spam: with spam 0.9, phishing 0.8 and
        // a phishing threshold of 0.7 the mail is Phishing, whatever its marketing score.
        if (p.GetValueOrDefault("phishing") >= _options.Ai.PhishingThreshold) return SpamType.Phishing;
        if (p.GetValueOrDefault("marketing") >= _options.Ai.MarketingThreshold) return SpamType.Marketing;
        return p.GetValueOrDefault("spam") >= 0.5 ? SpamType.Spam : SpamType.Legitimate;
    }

    public async Task<Dictionary<string, double>> GetSpamProbabilitiesAsync(EmailMessage email, CancellationToken cancellationToken = default) =>
        (await ScanEmailAsync(email, cancellationToken)).Probabilities;

    /// <summary>Links whose host is a bare IP address or punycode, or that hide a user part before the host</summary>
    public Task<List<string>> ExtractSuspiciousUrlsAsync(EmailMessage email, CancellationToken cancellationToken = default) =>
        Task.FromResult(UrlRegex.Matches(ContentOf(email)).Select(m => m.Value).Distinct()
            .Where(u => Uri.TryCreate(u, UriKind.Absolute, out var uri) &&
                        (uri.HostNameType is UriHostNameType.IPv4 or UriHostNameType.IPv6 ||
                         uri.Host.Contains("xn--") || uri.UserInfo.Length > 0))
            .ToList());

    /// <summary>
    /// Each keyword appears at most once, in SpamKeywords order, however often it occurs.
    /// </summary>
    public Task<List<string>> ExtractSuspiciousKeywordsAsync(EmailMessage email, CancellationToken cancellationToken = default)
    {
        var content = ContentOf(email);
        return Task.FromResult(SpamKeywords.Where(k => content.Contains(k, StringComparison.OrdinalIgnoreCase)).ToList());
    }

    /// <summary>Reputation 0..1 from the users' verdicts on the sender's mail (Laplace-smoothed ham share; 0.5 when unknown)</summary>
    public async Task<SenderReputation> AnalyzeSenderReputationAsync(string senderAddress, CancellationToken cancellationToken = default)
    {
        // With 3 samples from the sender of which 2 were ham the score is (2+1)/(3+2) = 0.6; with
        // none it is (0+1)/(0+2) = 0.5.
        var samples = await _dbCentre.GetQuery<SpamTrainingSample>().Where(s => s.SenderAddress == senderAddress).ToListAsync();
        return new SenderReputation
        {
            SenderAddress = senderAddress,
            Score = (samples.Count(s => !s.IsSpam) + 1.0) / (samples.Count + 2.0),
            LastUpdated = DateTime.UtcNow
        };
    }

    /// <summary>Anomaly 0..1 of a mailbox: share of the mail its user reported as spam</summary>
    public async Task<BehavioralAnalysis> AnalyzeBehavioralPatternsAsync(EmailMessage email, CancellationToken cancellationToken = default)
    {
        // Mail without a MailboxId is scored over no samples and gets 0; with 4 samples of which 1
        // is spam the score is 0.25.
        var samples = email.MailboxId.HasValue
            ? await _dbCentre.GetQuery<SpamTrainingSample>().Where(s => s.MailboxId == email.MailboxId).ToListAsync()
            : new List<SpamTrainingSample>();
        return new BehavioralAnalysis
        {
            UserId = email.MailboxId?.ToString() ?? string.Empty,
            AnomalyScore = samples.Count == 0 ? 0 : samples.Count(s => s.IsSpam) / (double)samples.Count,
            AnalyzedAt = DateTime.UtcNow
        };
    }

    public async Task<bool> LearnFromFeedbackAsync(EmailMessage email, bool isSpam, SpamType spamType, CancellationToken cancellationToken = default)
    {
        try
        {
            // Stores the same subject-and-body text a scan uses, so training sees messages as the
            // models will; an empty message id is saved as null.
            await _dbCentre.GetQuery<SpamTrainingSample>().InsertOneAsync(new SpamTrainingSample
            {
                EmailMessageId = email.Id.IsEmpty ? null : email.Id,
                MailboxId = email.MailboxId,
                SenderAddress = email.FromAddress,
                Content = ContentOf(email),
                IsSpam = isSpam,
                SpamType = spamType,
                CreatedOnUtc = DateTime.UtcNow
            });
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error storing spam feedback for email {EmailId}", email.Id);
            // Failure is logged and reported as false, not thrown.
            return false;
        }
    }

    public async Task<bool> UpdateModelAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // Each run retrains from every stored sample, not just the new ones.
            var samples = await _dbCentre.GetQuery<SpamTrainingSample>().ToListAsync();
            var models = new Dictionary<string, ITransformer>();
            // Spam is labelled by IsSpam, phishing and marketing by SpamType alone, so a sample
            // marked not spam but typed Phishing still counts as phishing.
            Train(models, "spam", samples, s => s.IsSpam);
            Train(models, "phishing", samples, s => s.SpamType == SpamType.Phishing);
            Train(models, "marketing", samples, s => s.SpamType == SpamType.Marketing);
            // Without a spam model the run fails and the previous models, count and date stay in
            // place, even if a phishing or marketing model was just trained; samples all marked
            // ham, for example, give no spam model.
            if (!models.ContainsKey("spam"))
            {
                _logger.LogWarning("Not enough labelled spam/ham samples to train: {Count}", samples.Count);
                return false;
            }

            // Swapping the dictionary reference publishes all new models at once.
            _models = models;
            _trainingSamples = samples.Count;
            _lastTraining = DateTime.UtcNow;
            _logger.LogInformation("AI spam model trained on {Count} samples ({Models})", samples.Count, string.Join(", ", models.Keys));
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error training the AI spam model");
            return false;
        }
    }

    /// <summary>
    /// Availability means the spam model exists; phishing and marketing models may still be
    /// missing.
    /// </summary>
    public Task<bool> IsModelAvailableAsync(CancellationToken cancellationToken = default) => Task.FromResult(_models.ContainsKey("spam"));

    /// <summary>
    /// last_training reads "never" until the first successful run.
    /// </summary>
    public Task<Dictionary<string, object>> GetModelStatusAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult(new Dictionary<string, object>
        {
            ["model_available"] = _models.ContainsKey("spam"),
            ["models"] = _models.Keys.ToList(),
            ["training_samples"] = _trainingSamples,
            ["last_training"] = (object?)_lastTraining ?? "never"
        });

    public Task<List<string>> GetSupportedLanguagesAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult(new List<string> { "en" });

    /// <summary>
    /// Any tag starting with en passes, in any letter case, such as EN or en-GB.
    /// </summary>
    public Task<bool> IsLanguageSupportedAsync(string language, CancellationToken cancellationToken = default) =>
        Task.FromResult(language.StartsWith("en", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Trains one binary model for a label; a sample set with only one class, an empty one
    /// included, is skipped and leaves no entry under that name.
    /// </summary>
    private void Train(Dictionary<string, ITransformer> models, string name, List<SpamTrainingSample> samples, Func<SpamTrainingSample, bool> label)
    {
        var rows = samples.Select(s => new SpamText { Content = s.Content, Label = label(s) }).ToList();
        if (!rows.Any(r => r.Label) || rows.All(r => r.Label)) return;

        // Content is turned into a text feature vector and fed to an SDCA logistic regression,
        // whose calibrated output is the Probability that scans read.
        var pipeline = _mlContext.Transforms.Text.FeaturizeText("Features", nameof(SpamText.Content))
            .Append(_mlContext.BinaryClassification.Trainers.SdcaLogisticRegression(nameof(SpamText.Label), "Features"));
        models[name] = pipeline.Fit(_mlContext.Data.LoadFromEnumerable(rows));
    }

    /// <summary>
    /// Subject, a newline, then the plain-text body, falling back to the HTML body only when the
    /// text body is null or empty; training and scanning both use this, so their features line up.
    /// </summary>
    private static string ContentOf(EmailMessage email) =>
        $"{email.Subject}\n{(string.IsNullOrEmpty(email.BodyText) ? email.BodyHtml : email.BodyText)}";

    /// <summary>
    /// Property names double as column names: Content feeds the featurizer and Label is the
    /// training target.
    /// </summary>
    private class SpamText
    {
        public string Content { get; set; } = string.Empty;
        public bool Label { get; set; }
    }

    private class SpamPrediction
    {
        /// <summary>
        /// Maps the model's PredictedLabel column; Probability binds by name to the calibrated
        /// probability column.
        /// </summary>
        [ColumnName("PredictedLabel")] public bool IsSpam { get; set; }
        public float Probability { get; set; }
    }
}
