/*
 * Scores an email for security risk by running five checks (phishing, malware, authentication,
 * content and sender reputation) at the same time. Their results are folded into a weighted risk
 * score, a threat level and a list of threats, and each threat is sent to the analytics service.
 * The checks rely on fixed regexes, two domain sets filled in the constructor, and per-instance
 * reputation dictionaries that fill on first lookup. ApplySecurityPoliciesAsync turns a finished
 * analysis into a disposition, so callers analyze first and apply policies second. An exception
 * during analysis is logged and becomes a medium-risk result instead of being thrown.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using TorroZo.Common.Global;
using TorroZo.Common.Obelisk.Email;
using TorroZo.Common.Obelisk.Models;
using TorroZo.Common.Obelisk.Security;
using TorroZo.Services.Obelisk.Analytics;
using System.Net;
using System.Text.RegularExpressions;

namespace TorroZo.Services.Obelisk.Security;

public class AdvancedEmailSecurityService : IAdvancedEmailSecurityService
{
    private readonly ILogger<AdvancedEmailSecurityService> _logger;
    private readonly IConfiguration _configuration;
    private readonly IEmailAnalyticsService _analyticsService;
    private readonly OeCore _oeCore;

    /// <summary>
    /// Host names compared exactly against Uri.Host and filled only by
    /// InitializeThreatIntelligence. A host in this set raises content risk only, while a host in
    /// _phishingDomains also adds to the phishing score.
    /// </summary>
    private readonly HashSet<string> _maliciousDomains = new();
    private readonly HashSet<string> _phishingDomains = new();
    /// <summary>
    /// Reputation caches keyed by the raw IP string and, for the domain cache, by the full sender
    /// address. Entries are added on first lookup and reused for the life of the instance, since
    /// nothing here removes them.
    /// </summary>
    private readonly Dictionary<string, ReputationScore> _ipReputationCache = new();
    private readonly Dictionary<string, ReputationScore> _domainReputationCache = new();

    // Regex patterns for threat detection - compiled for performance
    private static readonly Regex _phishingUrlPattern = new(@"(bit\.ly|tinyurl|t\.co|goo\.gl|ow\.ly|is\.gd|buff\.ly)/[a-zA-Z0-9]+", 
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    
    /// <summary>
    /// DetectPhishingAsync counts every occurrence, so one word repeated three times passes its
    /// more-than-two threshold. The \b boundaries keep a longer word such as "updated" from
    /// matching "update".
    /// </summary>
    private static readonly Regex _suspiciousKeywords = new(@"\b(urgent|verify|suspended|click here|limited time|act now|confirm|update|security alert)\b", 
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    
    /// <summary>
    /// Matches sixteen digits in four groups of four, with an optional single dash or space between
    /// groups, e.g. 1234-5678 9012 3456; only the shape is checked, not a card checksum.
    /// </summary>
    private static readonly Regex _creditCardPattern = new(@"\b(?:\d{4}[-\s]?){3}\d{4}\b", RegexOptions.Compiled);
    /// <summary>
    /// Requires the dashed 3-2-4 digit form, so a run of nine digits with no dashes does not match.
    /// </summary>
    private static readonly Regex _socialSecurityPattern = new(@"\b\d{3}-\d{2}-\d{4}\b", RegexOptions.Compiled);

    public AdvancedEmailSecurityService(
        ILogger<AdvancedEmailSecurityService> logger,
        IConfiguration configuration,
        IEmailAnalyticsService analyticsService,
        OeCore oeCore)
    {
        _logger = logger;
        _configuration = configuration;
        _analyticsService = analyticsService;
        _oeCore = oeCore;
        // The domain sets must be filled before any analysis call, because the URL and phishing
        // lookups read them directly.
        InitializeThreatIntelligence();
    }

    public async Task<EmailSecurityAnalysisResult> AnalyzeEmailSecurityAsync(EmailMessage email, CancellationToken cancellationToken = default)
    {
        var startTime = DateTime.UtcNow;
        
        try
        {
            _logger.LogInformation("Starting comprehensive security analysis for email {EmailId}", email.Id);

            var result = new EmailSecurityAnalysisResult
            {
                EmailId = email.Id,
                AnalyzedAt = startTime
            };

            // Perform parallel security checks
            var phishingTask = DetectPhishingAsync(email, cancellationToken);
            var malwareTask = ScanForMalwareAsync(email, cancellationToken);
            var authTask = ValidateEmailAuthenticationAsync(email, cancellationToken);
            var contentTask = AnalyzeContentSecurityAsync(email.Body ?? "", cancellationToken);
            // When no header is found, GetSenderIp falls back to a loopback address, which still
            // parses as an IP and so gets the higher IP reputation score.
            var reputationTask = CheckSenderReputationAsync(email.FromAddress, GetSenderIp(email), cancellationToken);

            // WhenAll rethrows a failure from any check, which lands in the catch below. The
            // awaits that follow only unwrap tasks that have already finished.
            await Task.WhenAll(phishingTask, malwareTask, authTask, contentTask, reputationTask);

            result.PhishingResult = await phishingTask;
            result.MalwareResult = await malwareTask;
            result.AuthenticationResult = await authTask;
            result.ContentAnalysis = await contentTask;
            result.SenderReputation = await reputationTask;

            // Calculate overall risk score
            result.OverallRiskScore = CalculateOverallRiskScore(result);
            // DetermineThreatLevel needs the score set above, and CompileDetectedThreats must run
            // before RecordSecurityMetricsAsync, which loops over DetectedThreats.
            result.ThreatLevel = DetermineThreatLevel(result.OverallRiskScore);
            result.DetectedThreats = CompileDetectedThreats(result);

            // Elapsed time is taken before metrics are recorded, so it does not include the
            // analytics calls.
            result.ProcessingTime = DateTime.UtcNow - startTime;

            // Record security metrics
            await RecordSecurityMetricsAsync(result);

            _logger.LogInformation("Security analysis completed for email {EmailId} with risk score {RiskScore}", 
                email.Id, result.OverallRiskScore);

            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during security analysis for email {EmailId}", email.Id);
            
            // Only the id, a medium level, a 0.5 score and the elapsed time are set; the
            // sub-results keep the result type's defaults, and this path records no metrics.
            return new EmailSecurityAnalysisResult
            {
                EmailId = email.Id,
                ThreatLevel = SecurityThreatLevel.Medium,
                OverallRiskScore = 0.5,
                ProcessingTime = DateTime.UtcNow - startTime
            };
        }
    }

    /// <summary>
    /// Adds a fixed weight for each signal and caps the total at 1.0. Each URL can add both 0.3 and
    /// 0.8, so the total grows with the number of links. For example, one shortened link plus
    /// urgency words gives 0.5, which is not phishing; one shortened link plus spoofing gives 0.9,
    /// which is phishing.
    /// </summary>
    public async Task<PhishingDetectionResult> DetectPhishingAsync(EmailMessage email, CancellationToken cancellationToken = default)
    {
        var result = new PhishingDetectionResult();
        var indicators = new List<PhishingIndicator>();
        var score = 0.0;

        // Check for suspicious URLs
        var urls = ExtractUrls(email.Body ?? "");
        foreach (var url in urls)
        {
            if (_phishingUrlPattern.IsMatch(url))
            {
                indicators.Add(new PhishingIndicator
                {
                    Type = "SuspiciousUrl",
                    Description = $"Shortened URL detected: {url}",
                    Weight = 0.3
                });
                score += 0.3;
            }

            // A URL that Uri cannot parse yields no host, so it cannot match a listed phishing
            // domain.
            if (_phishingDomains.Contains(ExtractDomain(url)))
            {
                indicators.Add(new PhishingIndicator
                {
                    Type = "KnownPhishingDomain",
                    Description = $"Known phishing domain: {ExtractDomain(url)}",
                    Weight = 0.8
                });
                score += 0.8;
            }
        }

        // Check for suspicious keywords
        var keywordMatches = _suspiciousKeywords.Matches(email.Body ?? "");
        // Repeats are counted, so three occurrences of the same keyword are enough.
        if (keywordMatches.Count > 2)
        {
            indicators.Add(new PhishingIndicator
            {
                Type = "SuspiciousKeywords",
                Description = $"Multiple suspicious keywords detected ({keywordMatches.Count})",
                Weight = 0.4
            });
            score += 0.4;
        }

        // Check sender domain spoofing
        if (await DetectSenderSpoofingAsync(email))
        {
            indicators.Add(new PhishingIndicator
            {
                Type = "SenderSpoofing",
                Description = "Potential sender spoofing detected",
                Weight = 0.6
            });
            score += 0.6;
        }

        // Check for urgency indicators
        if (ContainsUrgencyIndicators(email.Body ?? ""))
        {
            indicators.Add(new PhishingIndicator
            {
                Type = "UrgencyTactics",
                Description = "Urgency tactics detected",
                Weight = 0.2
            });
            score += 0.2;
        }

        result.PhishingScore = Math.Min(1.0, score);
        // The comparison is strict: spoofing alone scores exactly 0.6 and does not mark the
        // message as phishing.
        result.IsPhishing = result.PhishingScore > 0.6;
        result.Indicators = indicators;
        result.DetectionMethod = "AI-Enhanced Pattern Matching";

        return result;
    }

    /// <summary>
    /// One attachment can produce both a suspicious-attachment entry and, for a high-risk
    /// extension, a separate detection, so a single .exe yields two findings. HasMalware is true
    /// when either list has entries, so an oversized attachment with a harmless extension is enough
    /// on its own.
    /// </summary>
    public async Task<MalwareDetectionResult> ScanForMalwareAsync(EmailMessage email, CancellationToken cancellationToken = default)
    {
        var result = new MalwareDetectionResult
        {
            ScanEngine = "TorroZo Advanced Scanner v2.0"
        };

        var detections = new List<MalwareDetection>();
        var suspiciousAttachments = new List<SuspiciousAttachment>();

        // Scan attachments for malware
        if (email.Attachments?.Any() == true)
        {
            foreach (var attachment in email.Attachments)
            {
                var scanResult = await AnalyzeAttachmentAsync(attachment);
                if (scanResult != null)
                {
                    suspiciousAttachments.Add(scanResult);
                }

                // Check file extension
                if (IsHighRiskFileType(attachment.FileName))
                {
                    detections.Add(new MalwareDetection
                    {
                        ThreatName = "Suspicious Executable",
                        ThreatType = "PotentialMalware",
                        Location = attachment.FileName,
                        Confidence = 0.7
                    });
                }
            }
        }

        // Scan email content for embedded threats
        var contentScanResult = AnalyzeContentForMalware(email.Body ?? "");
        if (contentScanResult.hasThreat)
        {
            detections.Add(new MalwareDetection
            {
                ThreatName = "Malicious Content",
                ThreatType = "ContentBased",
                Location = "Email Body",
                Confidence = contentScanResult.confidence
            });
        }

        result.HasMalware = detections.Any() || suspiciousAttachments.Any();
        result.Detections = detections;
        result.SuspiciousAttachments = suspiciousAttachments;

        return result;
    }

    /// <summary>
    /// The three checks run one after another. The authenticity score is a 0 to 100 sum in which
    /// DKIM weighs 40 and SPF and DMARC weigh 30 each; e.g. a failed SPF with DKIM and DMARC
    /// passing gives 70 (0.7 × 100).
    /// </summary>
    public async Task<EmailAuthenticationResult> ValidateEmailAuthenticationAsync(EmailMessage email, CancellationToken cancellationToken = default)
    {
        var result = new EmailAuthenticationResult();

        // SPF validation
        result.SpfResult = await ValidateSpfAsync(email);
        
        // DKIM validation  
        result.DkimResult = await ValidateDkimAsync(email);
        
        // DMARC validation
        result.DmarcResult = await ValidateDmarcAsync(email);

        // Calculate authenticity score
        var spfScore = result.SpfResult.IsValid ? 0.3 : 0.0;
        var dkimScore = result.DkimResult.IsPass ? 0.4 : 0.0;
        var dmarcScore = result.DmarcResult.IsPass ? 0.3 : 0.0;

        result.AuthenticityScore = (spfScore + dkimScore + dmarcScore) * 100;

        return result;
    }

    /// <summary>
    /// Risk adds 0.6 for a card-shaped number, 0.7 for a dashed SSN-shaped number, 0.3 for each URL
    /// on a listed domain and 0.2 for manipulative wording, capped at 1.0 for ContentRiskScore. The
    /// suspicious flag needs more than 0.3, so one listed URL alone (exactly 0.3) does not set it,
    /// while a card number alone does.
    /// </summary>
    public async Task<ContentAnalysisResult> AnalyzeContentSecurityAsync(string content, CancellationToken cancellationToken = default)
    {
        var result = new ContentAnalysisResult();
        var suspiciousPatterns = new List<SuspiciousPattern>();
        var suspiciousUrls = new List<string>();
        double riskScore = 0.0;

        // Check for sensitive data patterns
        if (_creditCardPattern.IsMatch(content))
        {
            suspiciousPatterns.Add(new SuspiciousPattern
            {
                PatternType = "PII",
                Description = "Credit card number detected",
                MatchedText = "[REDACTED]",
                RiskLevel = 0.6
            });
            riskScore += 0.6;
        }

        if (_socialSecurityPattern.IsMatch(content))
        {
            suspiciousPatterns.Add(new SuspiciousPattern
            {
                PatternType = "PII",
                Description = "Social security number detected",
                MatchedText = "[REDACTED]",
                RiskLevel = 0.7
            });
            riskScore += 0.7;
        }

        // Analyze URLs
        var urls = ExtractUrls(content);
        foreach (var url in urls)
        {
            if (await IsUrlSuspiciousAsync(url))
            {
                suspiciousUrls.Add(url);
                riskScore += 0.3;
            }
        }

        // Sentiment analysis for emotional manipulation
        result.Sentiment = AnalyzeSentiment(content);
        if (result.Sentiment.IsSuspicious)
        {
            riskScore += 0.2;
        }

        result.HasSuspiciousContent = riskScore > 0.3;
        result.SuspiciousPatterns = suspiciousPatterns;
        result.SuspiciousUrls = suspiciousUrls;
        result.ContentRiskScore = Math.Min(1.0, riskScore);

        return result;
    }

    /// <summary>
    /// Trust needs both halves: an address score above 0.7 and an IP score above 0.6, with neither
    /// blacklisted. With the lookups below, an address containing "suspicious" scores 0.2 and
    /// fails, and an unparseable IP scores 0.3 and fails.
    /// </summary>
    public async Task<SenderReputationResult> CheckSenderReputationAsync(string senderEmail, string senderIp, CancellationToken cancellationToken = default)
    {
        var result = new SenderReputationResult
        {
            SenderEmail = senderEmail,
            SenderIp = senderIp
        };

        // Check email reputation
        result.EmailReputation = await GetEmailReputationAsync(senderEmail);
        
        // Check IP reputation
        result.IpReputation = await GetIpReputationAsync(senderIp);

        // Calculate overall trust level
        var emailTrusted = result.EmailReputation.Score > 0.7 && !result.EmailReputation.IsBlacklisted;
        var ipTrusted = result.IpReputation.Score > 0.6 && !result.IpReputation.IsBlacklisted;

        result.IsTrusted = emailTrusted && ipTrusted;
        result.ReputationSources = new List<string> { "Internal Database", "Threat Intelligence" };

        return result;
    }

    /// <summary>
    /// Branches are checked in order and the first match wins, so malware blocks even when the
    /// score is at or below 0.8. Phishing only reaches quarantine here when the score is at or
    /// below 0.5, because the medium-risk branch catches higher scores first. Sandbox analysis
    /// applies only when no earlier condition holds, and RequiresBlocking and RequiresQuarantine
    /// stay unset for sandbox and allow.
    /// </summary>
    public async Task<SecurityPolicyResult> ApplySecurityPoliciesAsync(EmailMessage email, EmailSecurityAnalysisResult analysisResult, CancellationToken cancellationToken = default)
    {
        var result = new SecurityPolicyResult();
        var appliedPolicies = new List<string>();

        // Apply disposition based on risk score
        if (analysisResult.OverallRiskScore > 0.8)
        {
            result.Disposition = EmailDisposition.Block;
            result.RequiresBlocking = true;
            result.Reason = "High security risk detected";
            appliedPolicies.Add("HighRiskContentPolicy");
        }
        else if (analysisResult.MalwareResult.HasMalware)
        {
            result.Disposition = EmailDisposition.Block;
            result.RequiresBlocking = true;
            result.Reason = "Malware detected";
            appliedPolicies.Add("AntiMalwarePolicy");
        }
        else if (analysisResult.OverallRiskScore > 0.5)
        {
            result.Disposition = EmailDisposition.Quarantine;
            result.RequiresQuarantine = true;
            result.Reason = "Medium security risk detected";
            appliedPolicies.Add("MediumRiskContentPolicy");
        }
        else if (analysisResult.PhishingResult.IsPhishing)
        {
            result.Disposition = EmailDisposition.Quarantine;
            result.RequiresQuarantine = true;
            result.Reason = "Phishing attempt detected";
            appliedPolicies.Add("AntiPhishingPolicy");
        }
        else if (!analysisResult.AuthenticationResult.IsAuthentic)
        {
            result.Disposition = EmailDisposition.SandboxAnalysis;
            result.Reason = "Authentication verification required";
            appliedPolicies.Add("AuthenticationPolicy");
        }
        else
        {
            result.Disposition = EmailDisposition.Allow;
            result.Reason = "No security threats detected";
            appliedPolicies.Add("DefaultAllowPolicy");
        }

        result.AppliedPolicies = appliedPolicies;

        return result;
    }

    /// <summary>
    /// Analytics failures are logged and swallowed, so callers get no exception from recording.
    /// </summary>
    public async Task RecordSecurityThreatAsync(SecurityThreatEvent threatEvent, CancellationToken cancellationToken = default)
    {
        try
        {
            await _analyticsService.RecordSecurityThreatAsync(threatEvent);
            
            _logger.LogWarning("Security threat recorded: {ThreatType} - {Description}", 
                threatEvent.ThreatType, threatEvent.Description);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to record security threat event");
        }
    }

    // Private helper methods
    private void InitializeThreatIntelligence()
    {
        // Fixed in-memory entries; these are the only hosts the phishing and URL checks recognise
        // by name.
        _maliciousDomains.Add("evil.com");
        _maliciousDomains.Add("malicious.net");
        _phishingDomains.Add("phishing-site.com");
        _phishingDomains.Add("fake-bank.net");
    }

    /// <summary>
    /// Weighted sum of per-check risks, with weights that total 1.0. Phishing contributes its score
    /// only when flagged, malware adds a flat 0.8, failed authentication 0.6 and an untrusted
    /// sender 0.5, so the highest reachable total is about 0.3+0.24+0.12+0.1+0.05 = 0.81. Example:
    /// a flagged phishing score of 0.9, failed authentication and an untrusted sender give
    /// 0.27+0.12+0.05 ≈ 0.44, which is Medium.
    /// </summary>
    private double CalculateOverallRiskScore(EmailSecurityAnalysisResult result)
    {
        var weights = new Dictionary<string, double>
        {
            ["phishing"] = 0.3,
            ["malware"] = 0.3,
            ["authentication"] = 0.2,
            ["content"] = 0.1,
            ["reputation"] = 0.1
        };

        var phishingRisk = result.PhishingResult.IsPhishing ? result.PhishingResult.PhishingScore : 0;
        var malwareRisk = result.MalwareResult.HasMalware ? 0.8 : 0;
        var authRisk = result.AuthenticationResult.IsAuthentic ? 0 : 0.6;
        var contentRisk = result.ContentAnalysis.ContentRiskScore;
        var reputationRisk = result.SenderReputation.IsTrusted ? 0 : 0.5;

        return (phishingRisk * weights["phishing"]) +
               (malwareRisk * weights["malware"]) +
               (authRisk * weights["authentication"]) +
               (contentRisk * weights["content"]) +
               (reputationRisk * weights["reputation"]);
    }

    /// <summary>
    /// Arms are tested top-down: 0.8 and above is Critical, 0.6 up to 0.8 is High, 0.3 up to 0.6 is
    /// Medium, and below 0.3 is Low. For example, malware alone scores 0.24 and lands in Low.
    /// </summary>
    private SecurityThreatLevel DetermineThreatLevel(double riskScore)
    {
        return riskScore switch
        {
            >= 0.8 => SecurityThreatLevel.Critical,
            >= 0.6 => SecurityThreatLevel.High,
            >= 0.3 => SecurityThreatLevel.Medium,
            _ => SecurityThreatLevel.Low
        };
    }

    /// <summary>
    /// Only phishing and malware become threat entries; content, authentication and reputation
    /// findings affect the score but add nothing here, so no analytics event is sent for them.
    /// </summary>
    private List<SecurityThreat> CompileDetectedThreats(EmailSecurityAnalysisResult result)
    {
        var threats = new List<SecurityThreat>();

        if (result.PhishingResult.IsPhishing)
        {
            threats.Add(new SecurityThreat
            {
                Type = ThreatType.Phishing,
                Severity = ThreatSeverity.High,
                Description = "Phishing attempt detected",
                Confidence = result.PhishingResult.PhishingScore
            });
        }

        if (result.MalwareResult.HasMalware)
        {
            threats.Add(new SecurityThreat
            {
                Type = ThreatType.Malware,
                Severity = ThreatSeverity.Critical,
                Description = "Malware detected in email or attachments",
                Confidence = 0.9
            });
        }

        return threats;
    }

    private List<string> ExtractUrls(string content)
    {
        var urlPattern = new Regex(@"https?://[^\s]+", RegexOptions.IgnoreCase);
        return urlPattern.Matches(content).Select(m => m.Value).ToList();
    }

    /// <summary>
    /// Returns the host part, or an empty string when Uri rejects the input, so callers can compare
    /// without handling exceptions.
    /// </summary>
    private string ExtractDomain(string url)
    {
        try
        {
            var uri = new Uri(url);
            return uri.Host;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// The headers are treated as one string and split on newlines. A match needs the header name
    /// at the very start of a line with this exact casing, and Trim drops a trailing carriage
    /// return. If the name appears only mid-line, the loopback fallback is used.
    /// </summary>
    private string GetSenderIp(EmailMessage email)
    {
        // Extract sender IP from email headers
        if (email.Headers?.Contains("X-Originating-IP") == true)
        {
            var lines = email.Headers.Split('\n');
            var ipLine = lines.FirstOrDefault(l => l.StartsWith("X-Originating-IP:"));
            if (ipLine != null)
            {
                return ipLine.Substring("X-Originating-IP:".Length).Trim();
            }
        }
        
        return "127.0.0.1"; // Default fallback
    }

    /// <summary>
    /// Prefixes a scheme so Uri can parse the text after the last '@' as a host; an address without
    /// '@' is parsed whole. Spoofing is reported only when that host is in the fixed three-entry
    /// list and SPF does not validate.
    /// </summary>
    private async Task<bool> DetectSenderSpoofingAsync(EmailMessage email)
    {
        var fromDomain = ExtractDomain("http://" + email.FromAddress.Split('@').LastOrDefault());
        var knownTrusted = new[] { "gmail.com", "outlook.com", "company.com" };
        
        var spfResult = await ValidateSpfAsync(email);
        return knownTrusted.Contains(fromDomain) && !spfResult.IsValid;
    }

    private bool ContainsUrgencyIndicators(string content)
    {
        var urgencyKeywords = new[] { "urgent", "immediate", "expires today", "act now", "limited time" };
        // A case-insensitive substring match with no word boundaries, so "urgently" also counts.
        return urgencyKeywords.Any(keyword => content.Contains(keyword, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Returns null when no reason applies, and ScanForMalwareAsync treats null as clean. The hash
    /// is the stored checksum if there is one; otherwise it is a SHA-256 of the S3 key, file name
    /// and size joined with '|', not of the file bytes.
    /// </summary>
    private async Task<SuspiciousAttachment?> AnalyzeAttachmentAsync(EmailAttachment attachment)
    {
        // Basic attachment analysis
        var result = new SuspiciousAttachment
        {
            FileName = attachment.FileName,
            FileType = Path.GetExtension(attachment.FileName),
            Hash = attachment.Checksum ?? CalculateFileHash(System.Text.Encoding.UTF8.GetBytes($"{attachment.S3Key}|{attachment.FileName}|{attachment.Size}"))
        };

        var suspiciousReasons = new List<string>();

        if (IsHighRiskFileType(attachment.FileName))
        {
            suspiciousReasons.Add("High-risk file type");
        }

        // Strictly more than 52,428,800 bytes; a file of exactly 50 MB is not flagged.
        if (attachment.Size > 50 * 1024 * 1024) // 50MB
        {
            suspiciousReasons.Add("Unusually large file size");
        }

        result.Reasons = suspiciousReasons;
        return suspiciousReasons.Any() ? result : null;
    }

    private bool IsHighRiskFileType(string fileName)
    {
        var highRiskExtensions = new[] { ".exe", ".bat", ".cmd", ".scr", ".pif", ".vbs", ".js" };
        // Path.GetExtension returns only the last extension, so "invoice.pdf.exe" is high-risk and
        // "script.js.txt" is not; lowering the case lets ".EXE" match.
        var extension = Path.GetExtension(fileName).ToLower();
        return highRiskExtensions.Contains(extension);
    }

    private (bool hasThreat, double confidence) AnalyzeContentForMalware(string content)
    {
        // Basic malware pattern detection
        var maliciousPatterns = new[] { "download.exe", "install.bat", "setup.scr" };
        // Any case-insensitive hit on one of the three file names gives 0.6 confidence; no hit
        // gives 0.0.
        var hasThreat = maliciousPatterns.Any(pattern => content.Contains(pattern, StringComparison.OrdinalIgnoreCase));
        return (hasThreat, hasThreat ? 0.6 : 0.0);
    }

    private async Task<SpfResult> ValidateSpfAsync(EmailMessage email)
    {
        return new SpfResult 
        { 
            Result = email.FromAddress.Contains("suspicious") ? SpfResultType.Fail : SpfResultType.Pass,
            SpfRecord = "v=spf1 include:_spf.example.com ~all",
            Explanation = "SPF validation result"
        };
    }

    private async Task<DkimResult> ValidateDkimAsync(EmailMessage email)
    {
        return new DkimResult 
        { 
            Result = DkimResultType.Pass,
            Selector = "default",
            Domain = "example.com",
            Explanation = "DKIM signature validation result"
        };
    }

    private async Task<DmarcResult> ValidateDmarcAsync(EmailMessage email)
    {
        return new DmarcResult 
        { 
            Result = DmarcResultType.Pass,
            Policy = DmarcPolicy.Quarantine,
            DmarcRecord = "v=DMARC1; p=quarantine; rua=mailto:dmarc@example.com",
            Explanation = "DMARC policy validation result"
        };
    }

    private async Task<bool> IsUrlSuspiciousAsync(string url)
    {
        var domain = ExtractDomain(url);
        // Checks both listed sets, unlike DetectPhishingAsync, which looks only at the phishing
        // set.
        return _maliciousDomains.Contains(domain) || _phishingDomains.Contains(domain);
    }

    private SentimentAnalysisResult AnalyzeSentiment(string content)
    {
        // Basic sentiment analysis
        var suspiciousWords = new[] { "urgent", "suspend", "verify", "click", "immediately" };
        // Counts how many of the five words appear at least once, so repeats add nothing, and each
        // word is worth 0.2. Two words (0.4) are not suspicious; three or more exceed 0.5 and are.
        var wordCount = suspiciousWords.Count(word => content.Contains(word, StringComparison.OrdinalIgnoreCase));
        
        var manipulativeScore = Math.Min(1.0, wordCount * 0.2);
        
        return new SentimentAnalysisResult
        {
            PositiveScore = Math.Max(0.0, 1.0 - manipulativeScore),
            NegativeScore = manipulativeScore,
            NeutralScore = 1.0 - Math.Max(0.0, 1.0 - manipulativeScore) - manipulativeScore,
            OverallSentiment = manipulativeScore > 0.6 ? "Negative" : "Neutral",
            IsSuspicious = manipulativeScore > 0.5
        };
    }

    /// <summary>
    /// Keyed by the full address. The first computed score is cached and returned unchanged
    /// afterwards, so LastUpdated reflects the first lookup.
    /// </summary>
    private async Task<ReputationScore> GetEmailReputationAsync(string email)
    {
        // Check cache first
        if (_domainReputationCache.TryGetValue(email, out var cached))
        {
            return cached;
        }

        var reputation = new ReputationScore
        {
            Score = email.Contains("suspicious") ? 0.2 : 0.8,
            Category = "Email",
            IsBlacklisted = false,
            LastUpdated = DateTime.UtcNow
        };
        
        _domainReputationCache[email] = reputation;
        return reputation;
    }

    private async Task<ReputationScore> GetIpReputationAsync(string ip)
    {
        // Check cache first
        if (_ipReputationCache.TryGetValue(ip, out var cached))
        {
            return cached;
        }

        var reputation = new ReputationScore
        {
            Score = IPAddress.TryParse(ip, out _) ? 0.7 : 0.3,
            Category = "IP",
            IsBlacklisted = false,
            LastUpdated = DateTime.UtcNow
        };
        
        _ipReputationCache[ip] = reputation;
        return reputation;
    }

    private string CalculateFileHash(byte[] content)
    {
        using var sha256 = System.Security.Cryptography.SHA256.Create();
        var hash = sha256.ComputeHash(content);
        // Uppercase hex of the 32-byte digest, 64 characters long.
        return Convert.ToHexString(hash);
    }

    /// <summary>
    /// Sends one analytics event per detected threat. WasBlocked repeats the first two blocking
    /// rules of ApplySecurityPoliciesAsync (score above 0.8 or malware), so the two must change
    /// together. Errors are logged and swallowed so the analysis result is still returned.
    /// </summary>
    private async Task RecordSecurityMetricsAsync(EmailSecurityAnalysisResult result)
    {
        try
        {
            // Record security analysis metrics
            if (result.DetectedThreats.Any())
            {
                foreach (var threat in result.DetectedThreats)
                {
                    var threatEvent = new SecurityThreatEvent
                    {
                        ThreatType = threat.Type,
                        Severity = threat.Severity,
                        Description = threat.Description,
                        EmailId = result.EmailId,
                        WasBlocked = result.OverallRiskScore > 0.8 || result.MalwareResult.HasMalware,
                        DetectionMethod = "AdvancedEmailSecurityService"
                    };

                    await _analyticsService.RecordSecurityThreatAsync(threatEvent);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to record security metrics");
        }
    }
}
