/*
 * Ranks threats one to four, so a default zero matches no named level.
 */
namespace TorroZo.Services.Obelisk.Security;

public enum SecurityThreatLevel
{
    Low = 1,
    Medium = 2,
    High = 3,
    Critical = 4
}
