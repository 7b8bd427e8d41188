/*
 * Sorts email into categories and tags, with an ML.NET multiclass model when one has been trained
 * and keyword scoring otherwise, and stores the results through the category repository. Every
 * analysis path first flattens a message into one string with PrepareEmailContentAsync, so the
 * text used for training and the text used for prediction have the same shape. Feedback and
 * training calls store labelled rows, and UpdateModelAsync later trains on them, replacing the
 * shared _mlContext, _model and _metrics fields that the prediction and statistics methods read.
 * Most public methods log a failure and return an empty or neutral value, while the create,
 * recategorize and save-training methods rethrow instead.
 */
using Microsoft.Extensions.Logging;
using Microsoft.ML;
using Microsoft.ML.Data;
using TorroZo.Common.Obelisk.Email;
using TorroZo.Data.Repositories.Obelisk.Email;

namespace TorroZo.Services.Obelisk.AiCategorization;

public class EmailCategorizationService : IEmailCategorizationService {
    private readonly EmailMessageRepository _emailRepository;
    private readonly EmailCategoryRepository _categoryRepository;
    private readonly EmailTagRepository _tagRepository;
    private readonly ILogger<EmailCategorizationService> _logger;
    /// <summary>
    /// Context that owns the trained pipeline; UpdateModelAsync replaces it, and prediction engines
    /// are built from it.
    /// </summary>
    private MLContext _mlContext;
    /// <summary>
    /// Trained pipeline; while null, every prediction falls back to the keyword rules.
    /// </summary>
    private ITransformer? _model;
    /// <summary>
    /// Evaluation of the last successful training; null until then, so the readers fall back to 0.
    /// </summary>
    private MulticlassClassificationMetrics? _metrics;
    /// <summary>
    /// Row count and time of the last successful training, both shown by GetModelMetricsAsync.
    /// </summary>
    private int _trainingSamples;
    private DateTime? _lastTraining;
    /// <summary>
    /// Keyword-to-type table filled once in the constructor.
    /// </summary>
    private readonly Dictionary<string, EmailCategoryType> _categoryKeywords = new();

    public EmailCategorizationService(
        EmailMessageRepository emailRepository,
        EmailCategoryRepository categoryRepository,
        EmailTagRepository tagRepository,
        ILogger<EmailCategorizationService> logger) {
        _emailRepository = emailRepository;
        _categoryRepository = categoryRepository;
        _tagRepository = tagRepository;
        _logger = logger;
        InitializeCategoryKeywords();
    }

    /// <summary>
    /// Builds, saves and returns a category for a stored message, combining type, tags and
    /// probabilities. Each helper prepares the content again and catches its own errors, so this
    /// catch mostly covers a failed save. Confidence is the probability stored under the chosen
    /// type's name, or 0.5 when that key is absent. For example, rule-based scoring that picks
    /// Marketing gives Tags "finance,travel" (if both match), Confidence 0.6 and Probabilities
    /// "Marketing:0.6".
    /// </summary>
    public async Task<EmailCategory> CategorizeEmailAsync(EmailMessage email,
        CancellationToken cancellationToken = default) {
        try {
            var content = await PrepareEmailContentAsync(email, cancellationToken);
            var categoryType = await GetEmailTypeAsync(email, cancellationToken);
            var tags = await GenerateTagsAsync(email, cancellationToken);
            var probabilities = await GetCategoryProbabilitiesAsync(email, cancellationToken);

            // Tags are joined with commas; GetEmailsByTagAsync and GetCategorizationStatsAsync
            // split on that same separator.
            var category = new EmailCategory {
                EmailMessageId = email.Id,
                CategoryType = categoryType,
                Tags = string.Join(",", tags),
                Confidence = probabilities.GetValueOrDefault(categoryType.ToString(), 0.5),
                Probabilities =
                    string.Join(";", probabilities.Select(kvp => $"{kvp.Key}:{kvp.Value}")),
                CreatedAt = DateTime.UtcNow,
                UpdatedAt = DateTime.UtcNow
            };

            // Only this overload persists; the string overload below returns its result without
            // saving.
            await _categoryRepository.SaveForEmailAsync(category, cancellationToken);

            _logger.LogInformation(
                "Categorized email {EmailId} as {CategoryType} with confidence {Confidence}",
                email.Id, categoryType, category.Confidence);

            return category;
        } catch (Exception ex) {
            _logger.LogError(ex, "Error categorizing email {EmailId}", email.Id);
            // The fallback keeps the email id so the caller can still tell which message failed,
            // but it is not saved.
            return new EmailCategory {
                EmailMessageId = email.Id,
                CategoryType = EmailCategoryType.Unknown,
                Confidence = 0,
                CreatedAt = DateTime.UtcNow,
                UpdatedAt = DateTime.UtcNow
            };
        }
    }

    /// <summary>
    /// Same flow as the message overload but for raw text: no EmailMessageId is set and nothing is
    /// stored. Confidence uses the same 0.5 default when the type and probability keys differ.
    /// </summary>
    public async Task<EmailCategory> CategorizeEmailAsync(string emailContent,
        CancellationToken cancellationToken = default) {
        try {
            var categoryType = await AnalyzeContentAsync(emailContent, cancellationToken);
            var tags = await GenerateTagsFromContentAsync(emailContent, cancellationToken);
            var probabilities = await GetContentProbabilitiesAsync(emailContent, cancellationToken);

            var category = new EmailCategory {
                CategoryType = categoryType,
                Tags = string.Join(",", tags),
                Confidence = probabilities.GetValueOrDefault(categoryType.ToString(), 0.5),
                Probabilities =
                    string.Join(";", probabilities.Select(kvp => $"{kvp.Key}:{kvp.Value}")),
                CreatedAt = DateTime.UtcNow,
                UpdatedAt = DateTime.UtcNow
            };

            _logger.LogInformation(
                "Categorized email content as {CategoryType} with confidence {Confidence}",
                categoryType, category.Confidence);

            return category;
        } catch (Exception ex) {
            _logger.LogError(ex, "Error categorizing email content");
            return new EmailCategory {
                CategoryType = EmailCategoryType.Unknown,
                Confidence = 0,
                CreatedAt = DateTime.UtcNow,
                UpdatedAt = DateTime.UtcNow
            };
        }
    }

    /// <summary>
    /// Errors here are logged and turned into Unknown, so callers never see an exception from type
    /// detection.
    /// </summary>
    public async Task<EmailCategoryType> GetEmailTypeAsync(EmailMessage email,
        CancellationToken cancellationToken = default) {
        try {
            var content = await PrepareEmailContentAsync(email, cancellationToken);
            return await AnalyzeContentAsync(content, cancellationToken);
        } catch (Exception ex) {
            _logger.LogError(ex, "Error getting email type for email {EmailId}", email.Id);
            return EmailCategoryType.Unknown;
        }
    }

    public async Task<List<string>> GenerateTagsAsync(EmailMessage email,
        CancellationToken cancellationToken = default) {
        try {
            var content = await PrepareEmailContentAsync(email, cancellationToken);
            return await GenerateTagsFromContentAsync(content, cancellationToken);
        } catch (Exception ex) {
            _logger.LogError(ex, "Error generating tags for email {EmailId}", email.Id);
            return new List<string>();
        }
    }

    /// <summary>
    /// Unlike the message overload this has no catch, so any exception from tag extraction reaches
    /// the caller.
    /// </summary>
    public async Task<List<string>> GenerateTagsAsync(string emailContent,
        CancellationToken cancellationToken = default) {
        return await GenerateTagsFromContentAsync(emailContent, cancellationToken);
    }

    /// <summary>
    /// Returns an empty dictionary on failure, which makes CategorizeEmailAsync fall back to a
    /// confidence of 0.5.
    /// </summary>
    public async Task<Dictionary<string, double>> GetCategoryProbabilitiesAsync(
        EmailMessage email, CancellationToken cancellationToken = default) {
        try {
            var content = await PrepareEmailContentAsync(email, cancellationToken);
            return await GetContentProbabilitiesAsync(content, cancellationToken);
        } catch (Exception ex) {
            _logger.LogError(ex, "Error getting category probabilities for email {EmailId}",
                email.Id);
            return new Dictionary<string, double>();
        }
    }

    /// <summary>
    /// Stores the corrected type as a training row for the next UpdateModelAsync; the live model is
    /// not changed until then. The row is marked as not spam and is not linked to the message id.
    /// </summary>
    public async Task<bool> LearnFromFeedbackAsync(EmailMessage email,
        EmailCategoryType categoryType, List<string> tags,
        CancellationToken cancellationToken = default) {
        try {
            // Create training data
            var trainingData = new AiTrainingData {
                EmailMessageId = null,
                Content = await PrepareEmailContentAsync(email, cancellationToken),
                IsSpam = false,
                SpamType = TorroZo.Common.Obelisk.AntiSpam.SpamType.None,
                CategoryType = categoryType,
                FeedbackDate = DateTime.UtcNow,
                CreatedAt = DateTime.UtcNow
            };
            await _emailRepository.SaveTrainingDataAsync(trainingData, cancellationToken);

            _logger.LogInformation("Learned from feedback for email {EmailId}: {CategoryType}",
                email.Id, categoryType);
            return true;
        } catch (Exception ex) {
            _logger.LogError(ex, "Error learning from feedback for email {EmailId}", email.Id);
            return false;
        }
    }

    /// <summary>
    /// Retrains from every stored training row, replacing the model only when training succeeds.
    /// Returns false when there are too few rows or when any step throws.
    /// </summary>
    public async Task<bool> UpdateModelAsync(CancellationToken cancellationToken = default) {
        try {
            _logger.LogInformation("Updating email categorization model...");

            // Reinitialize ML.NET context
            _mlContext = new MLContext();

            // Get latest training data
            var trainingData =
                await _emailRepository.GetTrainingDataAsync(cancellationToken);

            // At least 100 rows are needed; with 99 the method returns false and the previous
            // model stays in use.
            if (trainingData.Count < 100) {
                _logger.LogWarning("Not enough training data for model update: {Count}",
                    trainingData.Count);
                return false;
            }

            // Prepare training data
            var dataPoints = _mlContext.Data.LoadFromEnumerable(
                trainingData.Select(t => new EmailCategorizationTrainingData {
                    Content = t.Content,
                    CategoryType = t.CategoryType.ToString()
                }));

            // Define pipeline
            var pipeline = _mlContext.Transforms.Text
                .FeaturizeText("Features", "Content")
                .Append(_mlContext.Transforms.Conversion.MapValueToKey("Label", "CategoryType"))
                .Append(_mlContext.MulticlassClassification.Trainers.SdcaMaximumEntropy(
                    "Label", "Features"))
                .Append(_mlContext.Transforms.Conversion.MapKeyToValue("PredictedLabel"));

            // Train model
            _model = pipeline.Fit(dataPoints);
            // GetCategorizationStatsAsync and GetModelMetricsAsync read these metrics.
            _metrics = _mlContext.MulticlassClassification.Evaluate(_model.Transform(dataPoints));
            _trainingSamples = trainingData.Count;
            _lastTraining = DateTime.UtcNow;

            _logger.LogInformation(
                "Email categorization model updated successfully with {Count} samples",
                trainingData.Count);
            return true;
        } catch (Exception ex) {
            _logger.LogError(ex, "Error updating email categorization model");
            return false;
        }
    }

    /// <summary>
    /// Only checks that a model is held in memory; no storage is consulted.
    /// </summary>
    public async Task<bool> IsModelAvailableAsync(CancellationToken cancellationToken = default) {
        return _model != null;
    }

    /// <summary>
    /// Reports whether a model exists together with the current UTC time; the count entries are
    /// fixed values.
    /// </summary>
    public async Task<Dictionary<string, object>> GetModelStatusAsync(
        CancellationToken cancellationToken = default) {
        return new Dictionary<string, object> {
            ["model_available"] = _model != null,
            ["last_update"] = DateTime.UtcNow,
            ["training_samples"] = 0,
            ["total_categories"] = 0,
            ["total_tags"] = 0
        };
    }

    public async Task<List<EmailCategory>> GetCategoriesAsync(
        CancellationToken cancellationToken = default) {
        try {
            return await _categoryRepository.GetCategoriesAsync(cancellationToken);
        } catch (Exception ex) {
            _logger.LogError(ex, "Error getting categories");
            return new List<EmailCategory>();
        }
    }

    public async Task<EmailCategory?> GetCategoryAsync(DbObjectId categoryId,
        CancellationToken cancellationToken = default) {
        try {
            return await _categoryRepository.GetByIdAsync(categoryId, cancellationToken);
        } catch (Exception ex) {
            _logger.LogError(ex, "Error getting category {CategoryId}", categoryId);
            return null;
        }
    }

    /// <summary>
    /// Creation failures are logged and rethrown, while the update and delete methods below return
    /// false instead.
    /// </summary>
    public async Task<EmailCategory> CreateCategoryAsync(string name, string description,
        EmailCategoryType type, CancellationToken cancellationToken = default) {
        try {
            var category = new EmailCategory {
                Name = name,
                Description = description,
                CategoryType = type,
                CreatedAt = DateTime.UtcNow,
                UpdatedAt = DateTime.UtcNow
            };

            await _categoryRepository.CreateAsync(category, cancellationToken);

            // Logs category.Id as it stands after CreateAsync has run.
            _logger.LogInformation("Created category {CategoryId}: {Name}", category.Id, name);
            return category;
        } catch (Exception ex) {
            _logger.LogError(ex, "Error creating category {Name}", name);
            throw;
        }
    }

    /// <summary>
    /// Returns false both when the repository reports no update and when it throws.
    /// </summary>
    public async Task<bool> UpdateCategoryAsync(DbObjectId categoryId,
        EmailCategory category, CancellationToken cancellationToken = default) {
        try {
            if (!await _categoryRepository.UpdateAsync(categoryId, category, cancellationToken))
                return false;

            _logger.LogInformation("Updated category {CategoryId}", categoryId);
            return true;
        } catch (Exception ex) {
            _logger.LogError(ex, "Error updating category {CategoryId}", categoryId);
            return false;
        }
    }

    public async Task<bool> DeleteCategoryAsync(DbObjectId categoryId,
        CancellationToken cancellationToken = default) {
        try {
            if (!await _categoryRepository.DeleteAsync(categoryId, cancellationToken))
                return false;

            _logger.LogInformation("Deleted category {CategoryId}", categoryId);
            return true;
        } catch (Exception ex) {
            _logger.LogError(ex, "Error deleting category {CategoryId}", categoryId);
            return false;
        }
    }

    public async Task<List<EmailTag>> GetTagsAsync(CancellationToken cancellationToken = default) {
        try {
            return await _tagRepository.GetAllAsync(cancellationToken);
        } catch (Exception ex) {
            _logger.LogError(ex, "Error getting tags");
            return new List<EmailTag>();
        }
    }

    public async Task<EmailTag?> GetTagAsync(DbObjectId tagId,
        CancellationToken cancellationToken = default) {
        try {
            return await _tagRepository.GetByIdAsync(tagId, cancellationToken);
        } catch (Exception ex) {
            _logger.LogError(ex, "Error getting tag {TagId}", tagId);
            return null;
        }
    }

    /// <summary>
    /// Like CreateCategoryAsync, failures are rethrown after logging.
    /// </summary>
    public async Task<EmailTag> CreateTagAsync(string name, string description,
        CancellationToken cancellationToken = default) {
        try {
            var tag = new EmailTag {
                Name = name,
                Description = description,
                CreatedAt = DateTime.UtcNow,
                UpdatedAt = DateTime.UtcNow
            };

            await _tagRepository.CreateAsync(tag, cancellationToken);

            _logger.LogInformation("Created tag {TagId}: {Name}", tag.Id, name);
            return tag;
        } catch (Exception ex) {
            _logger.LogError(ex, "Error creating tag {Name}", name);
            throw;
        }
    }

    public async Task<bool> UpdateTagAsync(DbObjectId tagId, EmailTag tag,
        CancellationToken cancellationToken = default) {
        try {
            if (!await _tagRepository.UpdateAsync(tagId, tag, cancellationToken))
                return false;

            _logger.LogInformation("Updated tag {TagId}", tagId);
            return true;
        } catch (Exception ex) {
            _logger.LogError(ex, "Error updating tag {TagId}", tagId);
            return false;
        }
    }

    public async Task<bool> DeleteTagAsync(DbObjectId tagId,
        CancellationToken cancellationToken = default) {
        try {
            if (!await _tagRepository.DeleteAsync(tagId, cancellationToken))
                return false;

            _logger.LogInformation("Deleted tag {TagId}", tagId);
            return true;
        } catch (Exception ex) {
            _logger.LogError(ex, "Error deleting tag {TagId}", tagId);
            return false;
        }
    }

    /// <summary>
    /// The category id only selects a type: the result is every email categorized with that type,
    /// paged by offset and limit.
    /// </summary>
    public async Task<List<EmailMessage>> GetEmailsByCategoryAsync(DbObjectId categoryId,
        int offset = 0, int limit = 50, CancellationToken cancellationToken = default) {
        try {
            var category = await _categoryRepository.GetByIdAsync(categoryId, cancellationToken);
            if (category == null)
                return new List<EmailMessage>();
            return await GetEmailsByTypeAsync(category.CategoryType, offset, limit, cancellationToken);
        } catch (Exception ex) {
            _logger.LogError(ex, "Error getting emails by category {CategoryId}", categoryId);
            return new List<EmailMessage>();
        }
    }

    /// <summary>
    /// Finds category rows whose comma-separated tags include the tag's name, ignoring case, then
    /// pages over those rows in memory. For example, offset 50 and limit 50 loads the emails of
    /// matches 51 to 100. An unknown tag id gives an empty list.
    /// </summary>
    public async Task<List<EmailMessage>> GetEmailsByTagAsync(DbObjectId tagId, int offset = 0,
        int limit = 50, CancellationToken cancellationToken = default) {
        try {
            var tag = await _tagRepository.GetByIdAsync(tagId, cancellationToken);
            if (tag == null)
                return new List<EmailMessage>();
            // Passing null requests category rows of every type.
            var categories = (await _categoryRepository.GetEmailCategoriesAsync(null, cancellationToken))
                .Where(c => c.Tags.Split(',').Contains(tag.Name, StringComparer.OrdinalIgnoreCase));
            return await _emailRepository.GetByIdsAsync(
                categories.Skip(offset).Take(limit).Select(c => c.EmailMessageId!.Value).ToList(), cancellationToken);
        } catch (Exception ex) {
            _logger.LogError(ex, "Error getting emails by tag {TagId}", tagId);
            return new List<EmailMessage>();
        }
    }

    /// <summary>
    /// Paging applies to category rows, and each row's EmailMessageId must have a value, which
    /// holds for rows saved through SaveForEmailAsync.
    /// </summary>
    public async Task<List<EmailMessage>> GetEmailsByTypeAsync(EmailCategoryType type,
        int offset = 0, int limit = 50, CancellationToken cancellationToken = default) {
        try {
            var categories = await _categoryRepository.GetEmailCategoriesAsync(type, cancellationToken);
            return await _emailRepository.GetByIdsAsync(
                categories.Skip(offset).Take(limit).Select(c => c.EmailMessageId!.Value).ToList(), cancellationToken);
        } catch (Exception ex) {
            _logger.LogError(ex, "Error getting emails by type {Type}", type);
            return new List<EmailMessage>();
        }
    }

    /// <summary>
    /// Counts saved category rows, not messages: 10 rows with 3 of type Focus give FocusEmails 3
    /// and OtherEmails 7. Tag counts are grouped by exact, case-sensitive text, and empty tag
    /// strings add nothing.
    /// </summary>
    public async Task<CategorizationStats> GetCategorizationStatsAsync(
        CancellationToken cancellationToken = default) {
        try {
            var categories = await _categoryRepository.GetEmailCategoriesAsync(null, cancellationToken);
            var totalEmails = categories.Count;
            var focusEmails =
                categories.Count(c => c.CategoryType == EmailCategoryType.Focus);
            var otherEmails =
                totalEmails - focusEmails;

            var categoryCounts = categories.GroupBy(c => c.CategoryType).ToDictionary(g => g.Key, g => g.Count());
            var tagCounts = categories.SelectMany(c => c.Tags.Split(',', StringSplitOptions.RemoveEmptyEntries))
                .GroupBy(t => t).ToDictionary(g => g.Key, g => g.Count());

            return new CategorizationStats {
                TotalEmails = totalEmails,
                FocusEmails = focusEmails,
                OtherEmails = otherEmails,
                CategoryCounts = categoryCounts,
                TagCounts = tagCounts,
                Accuracy = _metrics?.MicroAccuracy ?? 0,
                LastUpdated = DateTime.UtcNow
            };
        } catch (Exception ex) {
            _logger.LogError(ex, "Error getting categorization stats");
            return new CategorizationStats();
        }
    }

    #region Private Methods

    /// <summary>
    /// Fills _categoryKeywords; "news" maps to Newsletter, and each other word maps to the type of
    /// the same name.
    /// </summary>
    private void InitializeCategoryKeywords() {
        _categoryKeywords["urgent"] = EmailCategoryType.Urgent;
        _categoryKeywords["important"] = EmailCategoryType.Important;
        _categoryKeywords["work"] = EmailCategoryType.Work;
        _categoryKeywords["personal"] = EmailCategoryType.Personal;
        _categoryKeywords["marketing"] = EmailCategoryType.Marketing;
        _categoryKeywords["social"] = EmailCategoryType.Social;
        _categoryKeywords["news"] = EmailCategoryType.Newsletter;
        _categoryKeywords["promotion"] = EmailCategoryType.Promotion;
        _categoryKeywords["update"] = EmailCategoryType.Update;
        _categoryKeywords["forum"] = EmailCategoryType.Forum;
        _categoryKeywords["travel"] = EmailCategoryType.Travel;
        _categoryKeywords["finance"] = EmailCategoryType.Finance;
        _categoryKeywords["shopping"] = EmailCategoryType.Shopping;
    }

    /// <summary>
    /// Joins subject, body, sender and each recipient address with single spaces, in that order,
    /// with null fields as empty strings. Training rows are built here too, so the model sees the
    /// same layout at fit time and at prediction time.
    /// </summary>
    private async Task<string> PrepareEmailContentAsync(EmailMessage email,
        CancellationToken cancellationToken) {
        var contentParts = new List<string> {
            email.Subject ?? "",
            email.Body ?? "",
            email.FromAddress ?? ""
        };

        if (email.Recipients?.Any() == true)
            contentParts.AddRange(email.Recipients.Select(r => r.EmailAddress));

        return string.Join(" ", contentParts);
    }

    /// <summary>
    /// Uses the model's label when one exists and parses as an EmailCategoryType; otherwise, or
    /// when there is no model, it scores keywords. A new prediction engine is built on each call.
    /// </summary>
    private async Task<EmailCategoryType> AnalyzeContentAsync(string content,
        CancellationToken cancellationToken) {
        try {
            // Use ML model if available, otherwise use rule-based
            if (_model != null && _mlContext != null) {
                var predictionEngine =
                    _mlContext.Model.CreatePredictionEngine<EmailCategorizationTrainingData,
                        EmailCategorizationPrediction>(_model);
                var prediction =
                    predictionEngine.Predict(new EmailCategorizationTrainingData {
                        Content = content
                    });

                if (Enum.TryParse<EmailCategoryType>(prediction.CategoryType, out var result))
                    return result;
            }

            // Rule-based categorization
            return await RuleBasedCategorizationAsync(content, cancellationToken);
        } catch (Exception ex) {
            _logger.LogError(ex, "Error analyzing content for categorization");
            return EmailCategoryType.Unknown;
        }
    }

    /// <summary>
    /// Lower-cases the text and adds one point per listed keyword found as a substring, so "like"
    /// also matches "likely". "project" and "meeting" count toward both Focus and Work. For
    /// example, "discount offer for your home" gives Marketing 2 and Personal 1, so Marketing wins.
    /// </summary>
    private async Task<EmailCategoryType> RuleBasedCategorizationAsync(string content,
        CancellationToken cancellationToken) {
        var contentLower = content.ToLowerInvariant();
        var scores = new Dictionary<EmailCategoryType, int>();

        // Initialize scores
        foreach (EmailCategoryType type in Enum.GetValues<EmailCategoryType>())
            scores[type] = 0;

        // Check for urgency indicators
        foreach (var keyword in new[] { "urgent", "important", "asap", "deadline", "meeting", "project", "task" })
            if (contentLower.Contains(keyword))
                scores[EmailCategoryType.Focus]++;

        // Check for work indicators
        foreach (var keyword in new[] { "work", "office", "business", "client", "customer", "project", "meeting" })
            if (contentLower.Contains(keyword))
                scores[EmailCategoryType.Work]++;

        // Check for personal indicators
        foreach (var keyword in new[] { "family", "friend", "personal", "home", "weekend", "vacation" })
            if (contentLower.Contains(keyword))
                scores[EmailCategoryType.Personal]++;

        // Check for marketing indicators
        foreach (var keyword in new[] { "sale", "discount", "offer", "promotion", "deal", "special" })
            if (contentLower.Contains(keyword))
                scores[EmailCategoryType.Marketing]++;

        // Check for social indicators
        foreach (var keyword in new[] { "facebook", "twitter", "linkedin", "social", "follow", "like" })
            if (contentLower.Contains(keyword))
                scores[EmailCategoryType.Social]++;

        // Return highest scoring category
        var maxScore = scores.Values.Max();
        // On a tie, whichever tied type the dictionary enumerates first is returned; entries were
        // added in Enum.GetValues order.
        if (maxScore > 0)
            return scores.FirstOrDefault(kvp => kvp.Value == maxScore).Key;

        // Text with no keyword at all defaults to Focus rather than Unknown.
        return EmailCategoryType.Focus;
    }

    /// <summary>
    /// Adds a tag name when any of its words appears as a substring of the lower-cased text, for
    /// example "network" matches both "work" (project) and "network" (social). Tags come out in the
    /// table's order, so "flight booking invoice" gives finance then travel.
    /// </summary>
    private async Task<List<string>> GenerateTagsFromContentAsync(string content,
        CancellationToken cancellationToken) {
        var tags = new List<string>();
        var contentLower = content.ToLowerInvariant();

        // Extract tags based on keywords
        var tagKeywords = new Dictionary<string, string[]> {
            ["urgent"] = new[] { "urgent", "asap", "immediate", "critical", "emergency" },
            ["meeting"] = new[] { "meeting", "call", "conference", "appointment", "schedule" },
            ["project"] = new[] { "project", "task", "assignment", "work", "deliverable" },
            ["finance"] = new[] { "invoice", "payment", "bill", "money", "cost", "price" },
            ["travel"] = new[] { "flight", "hotel", "travel", "trip", "booking", "reservation" },
            ["shopping"] = new[] { "order", "purchase", "buy", "shop", "cart", "checkout" },
            ["news"] = new[] { "news", "update", "announcement", "notification", "alert" },
            ["social"] = new[] { "friend", "social", "network", "community", "group" }
        };

        foreach (var tagGroup in tagKeywords)
            if (tagGroup.Value.Any(keyword => contentLower.Contains(keyword)))
                tags.Add(tagGroup.Key);

        return tags;
    }

    /// <summary>
    /// Returns a single entry: 0.8 for the model's label, 0.6 for the rule-based type, or Unknown
    /// at 1.0 when prediction throws. These are fixed values, not scores from the model.
    /// </summary>
    private async Task<Dictionary<string, double>> GetContentProbabilitiesAsync(string content,
        CancellationToken cancellationToken) {
        var probabilities = new Dictionary<string, double>();

        try {
            if (_model != null && _mlContext != null) {
                var predictionEngine =
                    _mlContext.Model.CreatePredictionEngine<EmailCategorizationTrainingData,
                        EmailCategorizationPrediction>(_model);
                var prediction =
                    predictionEngine.Predict(new EmailCategorizationTrainingData {
                        Content = content
                    });

                // The key is the raw label string, which may differ from the type chosen in
                // AnalyzeContentAsync when that label does not parse.
                probabilities[prediction.CategoryType] = 0.8;
            } else {
                // Rule-based probabilities
                var categoryType = await RuleBasedCategorizationAsync(content, cancellationToken);
                probabilities[categoryType.ToString()] = 0.6;
            }
        } catch (Exception ex) {
            _logger.LogError(ex, "Error getting content probabilities");
            probabilities["Unknown"] = 1.0;
        }

        return probabilities;
    }

    #endregion

    /// <summary>
    /// Saves a category with confidence 1.0 and no tags or probabilities; no training row is
    /// written, so SaveTrainingDataAsync or LearnFromFeedbackAsync must be called separately for
    /// the model to learn the change. Failures are rethrown.
    /// </summary>
    public async Task<EmailCategory> RecategorizeEmailAsync(EmailMessage email,
        EmailCategoryType newCategoryType, CancellationToken cancellationToken = default) {
        try {
            _logger.LogInformation("Recategorizing email {EmailId} to {CategoryType}", email.Id,
                newCategoryType);

            var category = new EmailCategory {
                EmailMessageId = email.Id,
                CategoryType = newCategoryType,
                Confidence = 1.0,
                CreatedAt = DateTime.UtcNow,
                UpdatedAt = DateTime.UtcNow
            };

            await _categoryRepository.SaveForEmailAsync(category, cancellationToken);

            return category;
        } catch (Exception ex) {
            _logger.LogError(ex, "Error recategorizing email {EmailId}", email.Id);
            throw;
        }
    }

    /// <summary>
    /// Writes the same training row as LearnFromFeedbackAsync, but rethrows on failure instead of
    /// returning false.
    /// </summary>
    public async Task SaveTrainingDataAsync(EmailMessage email, EmailCategoryType categoryType,
        CancellationToken cancellationToken = default) {
        try {
            var trainingData = new AiTrainingData {
                EmailMessageId = null,
                Content = await PrepareEmailContentAsync(email, cancellationToken),
                IsSpam = false,
                SpamType = TorroZo.Common.Obelisk.AntiSpam.SpamType.None,
                CategoryType = categoryType,
                FeedbackDate = DateTime.UtcNow,
                CreatedAt = DateTime.UtcNow
            };
            await _emailRepository.SaveTrainingDataAsync(trainingData, cancellationToken);

            _logger.LogInformation(
                "Training data for email {EmailId} with category {CategoryType} saved",
                email.Id, categoryType);
        } catch (Exception ex) {
            _logger.LogError(ex, "Error saving training data for email {EmailId}", email.Id);
            throw;
        }
    }

    public async Task<Dictionary<string, object>> GetModelMetricsAsync(
        CancellationToken cancellationToken = default) {
        try {
            // Macro-averaged over the classes, evaluated on the training rows of the last update
            var precision = _metrics?.ConfusionMatrix.PerClassPrecision.Average() ?? 0;
            // F1 is the harmonic mean of these averages: precision 0.8 and recall 0.6 give
            // 2·0.48/1.4 ≈ 0.686, and both at 0 give 0.
            var recall = _metrics?.ConfusionMatrix.PerClassRecall.Average() ?? 0;
            var metrics = new Dictionary<string, object> {
                ["accuracy"] = _metrics?.MicroAccuracy ?? 0,
                ["precision"] = precision,
                ["recall"] = recall,
                ["f1_score"] = precision + recall > 0 ? 2 * precision * recall / (precision + recall) : 0,
                ["total_predictions"] = 0,
                ["correct_predictions"] = 0,
                ["model_version"] = "1.0",
                ["last_training"] = (object?)_lastTraining ?? "never",
                ["training_samples"] = _trainingSamples
            };

            return metrics;
        } catch (Exception ex) {
            _logger.LogError(ex, "Error getting model metrics");
            return new Dictionary<string, object>();
        }
    }
}
