namespace TorroZo.Common.Obelisk.AntiSpam;

/// <summary>What to do with a message after the spam checks</summary>
public enum SpamAction
{
    Allow,
    Quarantine,
    Block
}

/// <summary>Result of one classic (SpamAssassin) scan; SpamScore in spamd points</summary>
public class SpamScanResult
{
    public DbObjectId? EmailMessageId { get; set; }
    public string Engine { get; set; } = string.Empty;
    public DateTime ScanDate { get; set; }
    public bool IsSpam { get; set; }
    public double SpamScore { get; set; }
    public List<string> RulesMatched { get; set; } = new();
    public string ReportDetails { get; set; } = string.Empty;
}

/// <summary>Result of one AI scan: probabilities 0..1 under the keys "spam", "phishing", "marketing" (only the trained ones)</summary>
public class AiSpamScanResult
{
    public Dictionary<string, double> Probabilities { get; set; } = new();
}

/// <summary>Classic and AI scans combined; FinalScore 0..1</summary>
public class CombinedSpamScanResult
{
    public DbObjectId? EmailMessageId { get; set; }
    public DateTime ScanDate { get; set; }
    public bool IsSpam { get; set; }
    public SpamType Classification { get; set; }
    public SpamAction RecommendedAction { get; set; }
    public bool ShouldQuarantine { get; set; }
    public bool ShouldBlock { get; set; }
    public SpamScanResult? ClassicResult { get; set; }
    public AiSpamScanResult? AiResult { get; set; }
    public double FinalScore { get; set; }
    /// <summary>The same value as FinalScore (written under one name, read under the other)</summary>
    public double CombinedSpamScore => FinalScore;
    public Dictionary<string, double> AllProbabilities { get; set; } = new();
    public List<string> AllRulesMatched { get; set; } = new();
    public List<string> Errors { get; set; } = new();
    public string ReportDetails { get; set; } = string.Empty;
    public TimeSpan? TotalProcessingTime { get; set; }
}

/// <summary>Custom spam rule; its id is a number (the service addresses rules by a long id)</summary>
public class SpamRule
{
    private static long _lastId = DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond;

    public DbObjectId Id { get; set; } = Interlocked.Increment(ref _lastId);
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Pattern { get; set; } = string.Empty;
    public double Score { get; set; }
    public int Priority { get; set; }
    public bool IsActive { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}

/// <summary>Sender whose mail is never treated as spam</summary>
public class WhitelistEntry
{
    public DbObjectId Id { get; set; }
    public string EmailAddress { get; set; } = string.Empty;
    public string Reason { get; set; } = string.Empty;
    public bool IsActive { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}

/// <summary>Sender whose spam is blocked</summary>
public class BlacklistEntry
{
    public DbObjectId Id { get; set; }
    public string EmailAddress { get; set; } = string.Empty;
    public string Reason { get; set; } = string.Empty;
    public bool IsActive { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}

/// <summary>A user's spam/ham verdict on one message</summary>
public class SpamReport
{
    public long EmailMessageId { get; set; }
    public string SenderAddress { get; set; } = string.Empty;
    public string Subject { get; set; } = string.Empty;
    public bool IsSpam { get; set; }
    public SpamType SpamType { get; set; }
    public DateTime FeedbackDate { get; set; }
    public DateTime CreatedAt { get; set; }
}

/// <summary>Labelled message text the AI spam model learns from (stored by the feedback)</summary>
public class SpamTrainingSample : BaseEntity
{
    public DbObjectId? EmailMessageId { get; set; }
    public DbObjectId? MailboxId { get; set; }
    public string SenderAddress { get; set; } = string.Empty;
    public string Content { get; set; } = string.Empty;
    public bool IsSpam { get; set; }
    public SpamType SpamType { get; set; }
}
