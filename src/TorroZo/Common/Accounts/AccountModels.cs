/*
 * Kinds of app token and a plain list type for app tokens.
 */
namespace TorroZo.Common.Accounts;

public enum AppTokenType
{
    Access,
    Refresh
}

public class AppTokenCollection : List<AppToken>
{
}
