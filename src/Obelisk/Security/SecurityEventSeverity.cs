/*
 * Ranks security events Low to Critical, numbered from zero upward.
 */
namespace TorroZo.Services.Obelisk.Security;
public enum SecurityEventSeverity
{
    Low,
    Medium,
    High,
    Critical
}
