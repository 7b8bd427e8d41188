namespace TorroZo.Common.Obelisk.AntiSpam;

/// <summary>Behaviour analysis of one user's mail, shared between instances as JSON (IDistributedAiModelService)</summary>
public class BehavioralAnalysis
{
    public string UserId { get; set; } = string.Empty;
    public double AnomalyScore { get; set; }
    public DateTime AnalyzedAt { get; set; }
}
