using TorroZo.Restme.Core.Models;

namespace TorroZo.Services.Core.Accounts;

/// <summary>
/// Password strength rating
/// </summary>
public enum PasswordStrength
{
    /// <summary>
    /// Weak password - less than 60 bits of entropy
    /// </summary>
    Weak = 1,

    /// <summary>
    /// Moderate password - 60-80 bits of entropy
    /// </summary>
    Moderate = 2,

    /// <summary>
    /// Strong password - 80-120 bits of entropy
    /// </summary>
    Strong = 3,

    /// <summary>
    /// Very strong password - more than 120 bits of entropy
    /// </summary>
    VeryStrong = 4
}
