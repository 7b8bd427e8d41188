namespace TorroZo.Common.Global;

/// <summary>
/// Fixed values of the platform
/// </summary>
public class OePresets
{
    public PlatformPresets Platform { get; set; } = new();

    public class PlatformPresets
    {
        /// <summary>Legacy ids of the platform's own accounts; the first is the platform</summary>
        public List<long> PredefinedPlatformAccountIds { get; set; } = new();

        /// <summary>The platform's merchant, which platform staff are associated with</summary>
        public DbObjectId PlatformMerchantId { get; set; }
    }
}
