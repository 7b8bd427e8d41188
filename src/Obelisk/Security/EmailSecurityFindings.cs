/*
 * Data holders for the findings of a message security scan: a sender reputation score with its
 * category and blacklist flag, suspicious attachments with the reasons for suspicion, detected
 * malware with a confidence value, matched text patterns with a risk level, and a sentiment split
 * into positive, negative and neutral scores. None of them holds logic, and the string and list
 * properties start empty rather than null.
 */
namespace TorroZo.Services.Obelisk.Security;

public class ReputationScore
{
    public double Score { get; set; }
    public string Category { get; set; } = string.Empty;
    public bool IsBlacklisted { get; set; }
    public DateTime LastUpdated { get; set; }
}

public class SuspiciousAttachment
{
    public string FileName { get; set; } = string.Empty;
    public string FileType { get; set; } = string.Empty;
    public string Hash { get; set; } = string.Empty;
    public List<string> Reasons { get; set; } = new();
}

public class MalwareDetection
{
    public string ThreatName { get; set; } = string.Empty;
    public string ThreatType { get; set; } = string.Empty;
    public string Location { get; set; } = string.Empty;
    public double Confidence { get; set; }
}

public class SuspiciousPattern
{
    public string PatternType { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string MatchedText { get; set; } = string.Empty;
    public double RiskLevel { get; set; }
}

public class SentimentAnalysisResult
{
    public double PositiveScore { get; set; }
    public double NegativeScore { get; set; }
    public double NeutralScore { get; set; }
    public string OverallSentiment { get; set; } = string.Empty;
    public bool IsSuspicious { get; set; }
}
