namespace TorroZo.Common.Obelisk.AntiVirus;

/// <summary>Outcome of one virus scan (an e-mail, an attachment, a file or a stream)</summary>
public class VirusScanResult
{
    public long ScanId { get; set; }
    public string FileName { get; set; } = string.Empty;
    public bool IsInfected { get; set; }
    public List<string> DetectedViruses { get; set; } = new();
    public string Engine { get; set; } = string.Empty;
    public DateTime ScanDate { get; set; }
    public string? Error { get; set; }
}

/// <summary>One virus signature known to the scanner</summary>
public class VirusDefinition
{
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public DateTime UpdatedAt { get; set; }
}

/// <summary>A scan of a path set for a later time</summary>
public class ScheduledScan
{
    public long ScanId { get; set; }
    public string Path { get; set; } = string.Empty;
    public DateTime ScheduledTime { get; set; }
    public bool IsCancelled { get; set; }
}
