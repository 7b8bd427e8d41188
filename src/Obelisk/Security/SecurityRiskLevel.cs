/*
 * Ranks risk Low to Critical; Unknown is zero, so it is the default.
 */
namespace TorroZo.Services.Obelisk.Security;

    public enum SecurityRiskLevel
    {
        Unknown,
        Low,
        Medium,
        High,
        Critical
    }
