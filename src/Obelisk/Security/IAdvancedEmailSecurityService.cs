namespace TorroZo.Services.Obelisk.Security;

/// <summary>
/// Service interface for advanced email security features including anti-virus, content filtering, and threat detection
/// </summary>
public interface IAdvancedEmailSecurityService
{
    /// <summary>
    /// Performs comprehensive security analysis of an email message
    /// </summary>
    /// <param name="email">Email message to analyze</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Security analysis result</returns>
    Task<EmailSecurityAnalysisResult> AnalyzeEmailSecurityAsync(TorroZo.Common.Obelisk.Email.EmailMessage email, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Detects phishing attempts in email content
    /// </summary>
    /// <param name="email">Email message to analyze</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Phishing detection result</returns>
    Task<PhishingDetectionResult> DetectPhishingAsync(TorroZo.Common.Obelisk.Email.EmailMessage email, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Scans email for malware and suspicious attachments
    /// </summary>
    /// <param name="email">Email message to scan</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Malware scan result</returns>
    Task<MalwareDetectionResult> ScanForMalwareAsync(TorroZo.Common.Obelisk.Email.EmailMessage email, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Validates email authentication (SPF, DKIM, DMARC)
    /// </summary>
    /// <param name="email">Email message to validate</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Email authentication result</returns>
    Task<EmailAuthenticationResult> ValidateEmailAuthenticationAsync(TorroZo.Common.Obelisk.Email.EmailMessage email, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Performs content security analysis for sensitive information
    /// </summary>
    /// <param name="content">Email content to analyze</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Content analysis result</returns>
    Task<ContentAnalysisResult> AnalyzeContentSecurityAsync(string content, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Checks sender reputation and blacklists
    /// </summary>
    /// <param name="senderEmail">Sender email address</param>
    /// <param name="senderIp">Sender IP address</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Sender reputation result</returns>
    Task<SenderReputationResult> CheckSenderReputationAsync(string senderEmail, string senderIp, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Applies dynamic security policies based on threat assessment
    /// </summary>
    /// <param name="email">Email message</param>
    /// <param name="analysisResult">Security analysis result</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Security policy application result</returns>
    Task<SecurityPolicyResult> ApplySecurityPoliciesAsync(TorroZo.Common.Obelisk.Email.EmailMessage email, EmailSecurityAnalysisResult analysisResult, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Records security threat events for monitoring and analysis
    /// </summary>
    /// <param name="threatEvent">Security threat event</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Task representing the asynchronous operation</returns>
    Task RecordSecurityThreatAsync(TorroZo.Common.Obelisk.Models.SecurityThreatEvent threatEvent, CancellationToken cancellationToken = default);
}

/// <summary>
/// Email security analysis result
/// </summary>
public class EmailSecurityAnalysisResult
{
    public DbObjectId EmailId { get; set; }
    public DateTime AnalyzedAt { get; set; }
    public PhishingDetectionResult PhishingResult { get; set; } = new();
    public MalwareDetectionResult MalwareResult { get; set; } = new();
    public EmailAuthenticationResult AuthenticationResult { get; set; } = new();
    public ContentAnalysisResult ContentAnalysis { get; set; } = new();
    public SenderReputationResult SenderReputation { get; set; } = new();
    public double OverallRiskScore { get; set; }
    public SecurityThreatLevel ThreatLevel { get; set; }
    public List<SecurityThreat> DetectedThreats { get; set; } = new();
    public TimeSpan ProcessingTime { get; set; }
    
    /// <summary>
    /// Overall security disposition
    /// </summary>
    public EmailDisposition Disposition { get; set; }
    
    /// <summary>
    /// Security risk score (0-100)
    /// </summary>
    public int RiskScore { get; set; }
    
    /// <summary>
    /// Detected threats
    /// </summary>
    public List<SecurityThreat> Threats { get; set; } = new();
    
    /// <summary>
    /// Analysis confidence level
    /// </summary>
    public double Confidence { get; set; }
    
    /// <summary>
    /// Analysis timestamp
    /// </summary>
    public DateTime AnalysisTime { get; set; }
}

/// <summary>
/// Email disposition after security analysis
/// </summary>
public enum EmailDisposition
{
    /// <summary>
    /// Email is safe to deliver
    /// </summary>
    Allow,
    
    /// <summary>
    /// Email should be quarantined
    /// </summary>
    Quarantine,
    
    /// <summary>
    /// Email should be rejected/blocked
    /// </summary>
    Block,
    
    /// <summary>
    /// Email requires additional scrutiny
    /// </summary>
    SandboxAnalysis
}

/// <summary>
/// Security threat information
/// </summary>
public class SecurityThreat
{
    public TorroZo.Common.Obelisk.Models.ThreatType Type { get; set; }
    public double Confidence { get; set; }
    
    /// <summary>
    /// Threat type identifier
    /// </summary>
    public string ThreatType { get; set; } = string.Empty;
    
    /// <summary>
    /// Threat severity level
    /// </summary>
    public TorroZo.Common.Obelisk.Models.ThreatSeverity Severity { get; set; }
    
    /// <summary>
    /// Human-readable threat description
    /// </summary>
    public string Description { get; set; } = string.Empty;
    
    /// <summary>
    /// Source of threat detection
    /// </summary>
    public string? Source { get; set; }
    
    /// <summary>
    /// Threat confidence score (0-100)
    /// </summary>
    public int ConfidenceScore { get; set; }
    
    /// <summary>
    /// Recommended mitigation action
    /// </summary>
    public string? RecommendedAction { get; set; }
    
    /// <summary>
    /// Detection timestamp
    /// </summary>
    public DateTime DetectedAt { get; set; }
}

/// <summary>
/// Security threat severity levels
/// </summary>
public enum SecurityThreatSeverity
{
    /// <summary>
    /// Low severity threat
    /// </summary>
    Low,
    
    /// <summary>
    /// Medium severity threat
    /// </summary>
    Medium,
    
    /// <summary>
    /// High severity threat
    /// </summary>
    High,
    
    /// <summary>
    /// Critical severity threat
    /// </summary>
    Critical
}

/// <summary>
/// Phishing detection result
/// </summary>
public class PhishingDetectionResult
{
    public double PhishingScore { get; set; }
    public string DetectionMethod { get; set; } = string.Empty;
    
    /// <summary>
    /// Whether email is detected as phishing
    /// </summary>
    public bool IsPhishing { get; set; }
    
    /// <summary>
    /// Phishing confidence score (0-100)
    /// </summary>
    public int Confidence { get; set; }
    
    /// <summary>
    /// Detected phishing indicators
    /// </summary>
    public List<PhishingIndicator> Indicators { get; set; } = new();
    
    /// <summary>
    /// Analysis methods used
    /// </summary>
    public List<string> AnalysisMethods { get; set; } = new();
}

/// <summary>
/// Phishing indicator details
/// </summary>
public class PhishingIndicator
{
    public double Weight { get; set; }
    
    /// <summary>
    /// Indicator type
    /// </summary>
    public string Type { get; set; } = string.Empty;
    
    /// <summary>
    /// Indicator description
    /// </summary>
    public string Description { get; set; } = string.Empty;
    
    /// <summary>
    /// Indicator severity
    /// </summary>
    public SecurityThreatSeverity Severity { get; set; }
    
    /// <summary>
    /// Location in email content
    /// </summary>
    public string? Location { get; set; }
    
    /// <summary>
    /// Suspicious content excerpt
    /// </summary>
    public string? SuspiciousContent { get; set; }
}

/// <summary>
/// Phishing indicator types
/// </summary>
public enum PhishingIndicatorType
{
    /// <summary>
    /// Suspicious sender email address
    /// </summary>
    SuspiciousSender,
    
    /// <summary>
    /// Deceptive subject line
    /// </summary>
    DeceptiveSubject,
    
    /// <summary>
    /// Suspicious URLs in content
    /// </summary>
    SuspiciousUrls,
    
    /// <summary>
    /// Brand impersonation
    /// </summary>
    BrandImpersonation,
    
    /// <summary>
    /// Urgency pressure tactics
    /// </summary>
    UrgencyPressure,
    
    /// <summary>
    /// Suspicious attachments
    /// </summary>
    SuspiciousAttachments,
    
    /// <summary>
    /// Grammar and spelling issues
    /// </summary>
    GrammarIssues,
    
    /// <summary>
    /// Credential harvesting attempts
    /// </summary>
    CredentialHarvesting
}

/// <summary>
/// Malware detection result
/// </summary>
public class MalwareDetectionResult
{
    public string ScanEngine { get; set; } = string.Empty;
    public bool HasMalware { get; set; }
    public List<MalwareDetection> Detections { get; set; } = new();
    public List<SuspiciousAttachment> SuspiciousAttachments { get; set; } = new();
    
    /// <summary>
    /// Whether malware was detected
    /// </summary>
    public bool IsMalwareDetected { get; set; }
    
    /// <summary>
    /// Malware family name
    /// </summary>
    public string? MalwareFamily { get; set; }
    
    /// <summary>
    /// Detection confidence score
    /// </summary>
    public int ConfidenceScore { get; set; }
    
    /// <summary>
    /// Infected attachments
    /// </summary>
    public List<InfectedAttachment> InfectedAttachments { get; set; } = new();
    
    /// <summary>
    /// Detection engines that found malware
    /// </summary>
    public List<string> DetectionEngines { get; set; } = new();
}

/// <summary>
/// Infected attachment information
/// </summary>
public class InfectedAttachment
{
    /// <summary>
    /// Attachment name
    /// </summary>
    public string AttachmentName { get; set; } = string.Empty;
    
    /// <summary>
    /// Malware type detected
    /// </summary>
    public string MalwareType { get; set; } = string.Empty;
    
    /// <summary>
    /// Threat description
    /// </summary>
    public string Threat { get; set; } = string.Empty;
    
    /// <summary>
    /// Action taken
    /// </summary>
    public string ActionTaken { get; set; } = string.Empty;
}

/// <summary>
/// Email authentication result
/// </summary>
public class EmailAuthenticationResult
{
    public SpfResult SpfResult { get; set; } = new();
    public DkimResult DkimResult { get; set; } = new();
    public DmarcResult DmarcResult { get; set; } = new();
    public double AuthenticityScore { get; set; }
    public bool IsAuthentic => SpfResult.IsValid && DkimResult.IsPass && DmarcResult.IsPass;
    
    /// <summary>
    /// SPF authentication status
    /// </summary>
    public AuthenticationStatus SpfStatus { get; set; }
    
    /// <summary>
    /// DKIM authentication status
    /// </summary>
    public AuthenticationStatus DkimStatus { get; set; }
    
    /// <summary>
    /// DMARC authentication status
    /// </summary>
    public AuthenticationStatus DmarcStatus { get; set; }
    
    /// <summary>
    /// Overall authentication result
    /// </summary>
    public AuthenticationStatus OverallStatus { get; set; }
    
    /// <summary>
    /// Authentication failures
    /// </summary>
    public List<string> Failures { get; set; } = new();
    
    /// <summary>
    /// Recommended action
    /// </summary>
    public AuthenticationAction RecommendedAction { get; set; }
}

/// <summary>
/// Authentication status levels
/// </summary>
public enum AuthenticationStatus
{
    /// <summary>
    /// Authentication status unknown
    /// </summary>
    Unknown = 0,
    
    /// <summary>
    /// Authentication passed
    /// </summary>
    Pass = 1,
    
    /// <summary>
    /// Authentication failed
    /// </summary>
    Fail = 2,
    
    /// <summary>
    /// Authentication soft failure
    /// </summary>
    SoftFail = 3,
    
    /// <summary>
    /// Neutral authentication result
    /// </summary>
    Neutral = 4
}

/// <summary>
/// Recommended authentication actions
/// </summary>
public enum AuthenticationAction
{
    /// <summary>
    /// No action required
    /// </summary>
    None = 0,
    
    /// <summary>
    /// Accept but flag as suspicious
    /// </summary>
    Flag = 1,
    
    /// <summary>
    /// Quarantine email
    /// </summary>
    Quarantine = 2,
    
    /// <summary>
    /// Reject email
    /// </summary>
    Reject = 3
}

/// <summary>
/// Content analysis result
/// </summary>
public class ContentAnalysisResult
{
    public SentimentAnalysisResult Sentiment { get; set; } = new();
    public bool HasSuspiciousContent { get; set; }
    public List<SuspiciousPattern> SuspiciousPatterns { get; set; } = new();
    public List<string> SuspiciousUrls { get; set; } = new();
    public double ContentRiskScore { get; set; }
    
    /// <summary>
    /// Whether sensitive content was detected
    /// </summary>
    public bool HasSensitiveContent { get; set; }
    
    /// <summary>
    /// Sensitive content findings
    /// </summary>
    public List<SensitiveContentFinding> Findings { get; set; } = new();
    
    /// <summary>
    /// Content sensitivity score (0-100)
    /// </summary>
    public int SensitivityScore { get; set; }
    
    /// <summary>
    /// Recommended action
    /// </summary>
    public string RecommendedAction { get; set; } = string.Empty;
    
    /// <summary>
    /// Analysis categories
    /// </summary>
    public List<string> Categories { get; set; } = new();
}

/// <summary>
/// Sensitive content finding
/// </summary>
public class SensitiveContentFinding
{
    /// <summary>
    /// Content type
    /// </summary>
    public SensitiveContentType Type { get; set; }
    
    /// <summary>
    /// Finding description
    /// </summary>
    public string Description { get; set; } = string.Empty;
    
    /// <summary>
    /// Content location
    /// </summary>
    public string? Location { get; set; }
    
    /// <summary>
    /// Masked content (sensitive data replaced)
    /// </summary>
    public string? MaskedContent { get; set; }
    
    /// <summary>
    /// Finding confidence
    /// </summary>
    public int Confidence { get; set; }
}

/// <summary>
/// Sensitive content types
/// </summary>
public enum SensitiveContentType
{
    /// <summary>
    /// Credit card numbers
    /// </summary>
    CreditCardNumber,
    
    /// <summary>
    /// Social security numbers
    /// </summary>
    SocialSecurityNumber,
    
    /// <summary>
    /// Bank account information
    /// </summary>
    BankAccount,
    
    /// <summary>
    /// Passwords
    /// </summary>
    Password,
    
    /// <summary>
    /// API keys
    /// </summary>
    ApiKey,
    
    /// <summary>
    /// Personal identification numbers
    /// </summary>
    PersonalId,
    
    /// <summary>
    /// Email addresses
    /// </summary>
    EmailAddress,
    
    /// <summary>
    /// Phone numbers
    /// </summary>
    PhoneNumber
}

/// <summary>
/// Sender reputation result
/// </summary>
public class SenderReputationResult
{
    public string SenderEmail { get; set; } = string.Empty;
    public string SenderIp { get; set; } = string.Empty;
    public ReputationScore EmailReputation { get; set; } = new();
    public ReputationScore IpReputation { get; set; } = new();
    public bool IsTrusted { get; set; }
    public List<string> ReputationSources { get; set; } = new();
    
    /// <summary>
    /// Whether sender is blacklisted
    /// </summary>
    public bool IsBlacklisted { get; set; }
    
    /// <summary>
    /// Reputation score (0-100)
    /// </summary>
    public int ReputationScore { get; set; }
    
    /// <summary>
    /// Blacklist sources
    /// </summary>
    public List<string> BlacklistSources { get; set; } = new();
    
    /// <summary>
    /// Reputation history
    /// </summary>
    public ReputationHistory History { get; set; } = new();
    
    /// <summary>
    /// Risk factors
    /// </summary>
    public List<string> RiskFactors { get; set; } = new();
}

/// <summary>
/// Reputation history information
/// </summary>
public class ReputationHistory
{
    /// <summary>
    /// First seen date
    /// </summary>
    public DateTime? FirstSeen { get; set; }
    
    /// <summary>
    /// Last seen date
    /// </summary>
    public DateTime? LastSeen { get; set; }
    
    /// <summary>
    /// Total email count
    /// </summary>
    public int TotalEmails { get; set; }
    
    /// <summary>
    /// Spam email count
    /// </summary>
    public int SpamEmails { get; set; }
    
    /// <summary>
    /// Malware email count
    /// </summary>
    public int MalwareEmails { get; set; }
    
    /// <summary>
    /// Phishing email count
    /// </summary>
    public int PhishingEmails { get; set; }
}

/// <summary>
/// Security policy application result
/// </summary>
public class SecurityPolicyResult
{
    public EmailDisposition Disposition { get; set; }
    public bool RequiresBlocking { get; set; }
    public bool RequiresQuarantine { get; set; }
    public string Reason { get; set; } = string.Empty;
    
    /// <summary>
    /// Policies that were applied
    /// </summary>
    public List<string> AppliedPolicies { get; set; } = new();
    
    /// <summary>
    /// Actions taken by policies
    /// </summary>
    public List<PolicyAction> Actions { get; set; } = new();
    
    /// <summary>
    /// Policy violations detected
    /// </summary>
    public List<PolicyViolation> Violations { get; set; } = new();
    
    /// <summary>
    /// Final disposition after policy application
    /// </summary>
    public EmailDisposition FinalDisposition { get; set; }
}

/// <summary>
/// Policy action details
/// </summary>
public class PolicyAction
{
    /// <summary>
    /// Policy name
    /// </summary>
    public string PolicyName { get; set; } = string.Empty;
    
    /// <summary>
    /// Action type
    /// </summary>
    public SecurityPolicyActionType ActionType { get; set; }
    
    /// <summary>
    /// Action description
    /// </summary>
    public string Description { get; set; } = string.Empty;
    
    /// <summary>
    /// Action timestamp
    /// </summary>
    public DateTime Timestamp { get; set; }
}

/// <summary>
/// Security policy action types
/// </summary>
public enum SecurityPolicyActionType
{
    /// <summary>
    /// Email blocked
    /// </summary>
    Block,
    
    /// <summary>
    /// Email quarantined
    /// </summary>
    Quarantine,
    
    /// <summary>
    /// Email forwarded for review
    /// </summary>
    Forward,
    
    /// <summary>
    /// Email tagged with warning
    /// </summary>
    Tag,
    
    /// <summary>
    /// User notified
    /// </summary>
    Notify,
    
    /// <summary>
    /// Administrator notified
    /// </summary>
    NotifyAdmin
}

/// <summary>
/// Policy violation details
/// </summary>
public class PolicyViolation
{
    /// <summary>
    /// Policy name
    /// </summary>
    public string PolicyName { get; set; } = string.Empty;
    
    /// <summary>
    /// Violation type
    /// </summary>
    public string ViolationType { get; set; } = string.Empty;
    
    /// <summary>
    /// Violation description
    /// </summary>
    public string Description { get; set; } = string.Empty;
    
    /// <summary>
    /// Violation severity
    /// </summary>
    public string Severity { get; set; } = string.Empty;
}

/// <summary>
/// Security statistics
/// </summary>
public class SecurityStatistics
{
    /// <summary>
    /// Time period for statistics
    /// </summary>
    public TimePeriod TimePeriod { get; set; }
    
    /// <summary>
    /// Total threats blocked
    /// </summary>
    public int ThreatsBlocked { get; set; }
    
    /// <summary>
    /// Malware detected
    /// </summary>
    public int MalwareDetected { get; set; }
    
    /// <summary>
    /// Phishing attempts detected
    /// </summary>
    public int PhishingDetected { get; set; }
    
    /// <summary>
    /// Spam emails blocked
    /// </summary>
    public int SpamBlocked { get; set; }
    
    /// <summary>
    /// Sensitive content blocked
    /// </summary>
    public int SensitiveContentBlocked { get; set; }
    
    /// <summary>
    /// Top threat types
    /// </summary>
    public Dictionary<string, int> TopThreatTypes { get; set; } = new();
}

/// <summary>
/// Time period for security statistics
/// </summary>
public enum TimePeriod
{
    /// <summary>
    /// Last hour
    /// </summary>
    LastHour,
    
    /// <summary>
    /// Last 24 hours
    /// </summary>
    Last24Hours,
    
    /// <summary>
    /// Last 7 days
    /// </summary>
    Last7Days,
    
    /// <summary>
    /// Last 30 days
    /// </summary>
    Last30Days
}
