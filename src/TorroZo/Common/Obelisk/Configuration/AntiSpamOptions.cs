/*
 * The options tree for spam handling: a master switch and a protection level, over classic, AI and
 * quarantine parts that each have their own switch and limits.
 */
namespace TorroZo.Common.Obelisk.Configuration;

/// <summary>
/// Anti-spam options: classic (SpamAssassin), AI and quarantine parts
/// </summary>
public class AntiSpamOptions
{
    public bool Enabled { get; set; } = true;
    public ProtectionLevel ProtectionLevel { get; set; } = ProtectionLevel.Medium;
    public ClassicAntiSpamOptions Classic { get; set; } = new();
    public AiAntiSpamOptions Ai { get; set; } = new();
    public QuarantineOptions Quarantine { get; set; } = new();
}

public class ClassicAntiSpamOptions
{
    public bool Enabled { get; set; } = true;
    public bool EnableBayes { get; set; } = true;
    public bool EnableLearning { get; set; } = true;
    /// <summary>
    /// The classic thresholds are in spamd points, like SpamScanResult.SpamScore. By default a
    /// score of 5.0 reaches the spam threshold and 10.0 reaches the reject threshold.
    /// </summary>
    public double SpamThreshold { get; set; } = 5.0;
    public double HamThreshold { get; set; }
    public double Threshold { get; set; } = 5.0;
    public double RejectThreshold { get; set; } = 10.0;
    public string SpamAssassinHost { get; set; } = "127.0.0.1";
    /// <summary>
    /// 783 is spamd's usual port.
    /// </summary>
    public int SpamAssassinPort { get; set; } = 783;
    public int TimeoutSeconds { get; set; } = 30;
}

public class AiAntiSpamOptions
{
    /// <summary>
    /// Unlike the other parts, the AI part stays off unless it is configured. Its thresholds are
    /// probabilities from 0 to 1, as in AiSpamScanResult.
    /// </summary>
    public bool Enabled { get; set; }
    public double PhishingThreshold { get; set; } = 0.8;
    public double MarketingThreshold { get; set; } = 0.7;
}

public class QuarantineOptions
{
    public bool Enabled { get; set; } = true;
    /// <summary>
    /// Quarantined mail is kept for 30 days by default.
    /// </summary>
    public TimeSpan RetentionPeriod { get; set; } = TimeSpan.FromDays(30);
}

/// <summary>
/// The protection level defaults to Medium.
/// </summary>
public enum ProtectionLevel { Low, Medium, High, Maximum }
