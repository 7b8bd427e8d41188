/*
 * Lists the four actions an IP filter decision can take.
 */
namespace TorroZo.Services.Obelisk.Security;
    public enum IpFilterAction
    {
        Allow,
        Block,
        Greylist,
        Quarantine
    }
