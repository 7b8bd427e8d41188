/*
 * Shapes for one-off report exports, scheduled reports and custom reports. Report type, format and
 * schedule are free strings rather than enums, so these types put no limit on their values. An
 * export answers with a file name, a size, a download link and an expiry time. Scheduled reports
 * are created with their recipients and listed in pages. A custom report names metrics and
 * dimensions and comes back as column names with rows given as dictionaries from names to nullable
 * values.
 */
namespace TorroZo.Common.Biz.Marketing;

public class ExportReportRequest
{
    public string ReportType { get; set; } = string.Empty;
    public string Format { get; set; } = string.Empty;
}

public class ExportReportResponse
{
    public string ReportId { get; set; } = string.Empty;
    public string DownloadUrl { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public string Format { get; set; } = string.Empty;
    /// <summary>
    /// A long, so sizes above the int limit of 2,147,483,647 bytes still fit.
    /// </summary>
    public long FileSizeBytes { get; set; }
    public DateTime ExpiresUtc { get; set; }
}

public class CreateScheduledReportRequest
{
    public string ReportName { get; set; } = string.Empty;
    public string ReportType { get; set; } = string.Empty;
    public string Format { get; set; } = string.Empty;
    public string Schedule { get; set; } = string.Empty;
    /// <summary>
    /// Non-null and empty by default, so a request that omits recipients carries an empty list
    /// rather than null.
    /// </summary>
    public List<string> Recipients { get; set; } = new();
}

public class ListScheduledReportsRequest
{
    /// <summary>
    /// Uses the same 1-based paging defaults as the other list requests in this folder: page 1 of
    /// 20.
    /// </summary>
    public int Page { get; set; } = 1;
    public int PageSize { get; set; } = 20;
}

public class ScheduledReportResponse
{
    public string Id { get; set; } = string.Empty;
    public string ReportName { get; set; } = string.Empty;
    public string ReportType { get; set; } = string.Empty;
    public string Format { get; set; } = string.Empty;
    public string Schedule { get; set; } = string.Empty;
    public List<string> Recipients { get; set; } = new();
    public bool IsActive { get; set; }
    public DateTime? NextRunUtc { get; set; }
    public DateTime CreatedOnUtc { get; set; }
}

public class PagedScheduledReportsResult
{
    public List<ScheduledReportResponse> Items { get; set; } = new();
    public int TotalCount { get; set; }
    public int Page { get; set; }
    public int PageSize { get; set; }
}

public class CustomReportRequest
{
    public string ReportName { get; set; } = string.Empty;
    /// <summary>
    /// The collection expression [] gives an empty sequence, so omitted metrics or dimensions are
    /// empty rather than null.
    /// </summary>
    public IEnumerable<string> Metrics { get; set; } = [];
    public IEnumerable<string> Dimensions { get; set; } = [];
}

public class CustomReportResponse
{
    public string ReportName { get; set; } = string.Empty;
    public List<string> Columns { get; set; } = new();
    /// <summary>
    /// Values are object?, so a cell can hold a number, a string or null.
    /// </summary>
    public List<Dictionary<string, object?>> Rows { get; set; } = new();
    public int TotalRows { get; set; }
    public DateTime GeneratedUtc { get; set; }
}
