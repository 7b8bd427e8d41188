/*
 * Lists SPF check outcomes; None is zero, so it is the default.
 */
namespace TorroZo.Services.Obelisk.Security;
    public enum SpfResultType
    {
        None,
        Neutral,
        Pass,
        Fail,
        SoftFail,
        TempError,
        PermError
    }
