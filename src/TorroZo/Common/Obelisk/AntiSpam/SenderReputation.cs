namespace TorroZo.Common.Obelisk.AntiSpam;

/// <summary>Reputation of one sender address, shared between instances as JSON (IDistributedAiModelService)</summary>
public class SenderReputation
{
    public string SenderAddress { get; set; } = string.Empty;
    public double Score { get; set; }
    public DateTime LastUpdated { get; set; }
}
