/*
 * Result holders for the three sender-authentication checks, SPF, DKIM and DMARC. Each pairs an
 * outcome enum with the record, domain or selector that was examined and an explanation. IsValid
 * and IsPass are true only for the Pass value of their enum, so every other outcome reads as
 * false.
 */
namespace TorroZo.Services.Obelisk.Security;

public class SpfResult
{
    public SpfResultType Result { get; set; }
    /// <summary>Domain whose SPF record was checked (DMARC alignment)</summary>
    public string Domain { get; set; } = string.Empty;
    public string SpfRecord { get; set; } = string.Empty;
    public string Explanation { get; set; } = string.Empty;
    public bool IsValid => Result == SpfResultType.Pass;
}

public class DkimResult
{
    public DkimResultType Result { get; set; }
    public string Selector { get; set; } = string.Empty;
    public string Domain { get; set; } = string.Empty;
    public string Explanation { get; set; } = string.Empty;
    public bool IsPass => Result == DkimResultType.Pass;
}

public class DmarcResult
{
    public DmarcResultType Result { get; set; }
    public DmarcPolicy Policy { get; set; }
    public string DmarcRecord { get; set; } = string.Empty;
    public string Explanation { get; set; } = string.Empty;
    public bool IsPass => Result == DmarcResultType.Pass;
}
