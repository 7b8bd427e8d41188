using TorroZo.Common.Obelisk.Email;

namespace TorroZo.Services.Obelisk.Security;

/// <summary>
/// The outcome of a mail user's sign-in: the user when it succeeded, else the reason
/// </summary>
public class AuthenticationResult
{
    public bool IsSuccessful { get; set; }
    public string? ErrorMessage { get; set; }
    public AuthenticationFailureReason FailureReason { get; set; }
    public MailUser? User { get; set; }
}
