namespace TorroZo.Services.Obelisk.Compliance;

/// <summary>
/// Types of compliance reports
/// </summary>
public enum ComplianceReportType
{
    /// <summary>
    /// Security report
    /// </summary>
    Security = 0,
    
    /// <summary>
    /// Data protection report
    /// </summary>
    DataProtection = 1,
    
    /// <summary>
    /// Access control report
    /// </summary>
    AccessControl = 2,
    
    /// <summary>
    /// Email security report
    /// </summary>
    EmailSecurity = 3,
    
    /// <summary>
    /// Comprehensive report
    /// </summary>
    Comprehensive = 4,
    
    /// <summary>
    /// Custom report
    /// </summary>
    Custom = 5
}

/// <summary>
/// Compliance status values
/// </summary>
public enum ComplianceStatus
{
    /// <summary>
    /// Status unknown
    /// </summary>
    Unknown = 0,
    
    /// <summary>
    /// Fully compliant
    /// </summary>
    Compliant = 1,
    
    /// <summary>
    /// Partially compliant
    /// </summary>
    PartiallyCompliant = 2,
    
    /// <summary>
    /// Not compliant
    /// </summary>
    NonCompliant = 3,
    
    /// <summary>
    /// Under review
    /// </summary>
    InReview = 4
}

/// <summary>
/// Compliance violation severity levels
/// </summary>
public enum ComplianceViolationSeverity
{
    /// <summary>
    /// Low severity
    /// </summary>
    Low = 0,
    
    /// <summary>
    /// Medium severity
    /// </summary>
    Medium = 1,
    
    /// <summary>
    /// High severity
    /// </summary>
    High = 2,
    
    /// <summary>
    /// Critical severity
    /// </summary>
    Critical = 3
}

/// <summary>
/// Report export formats
/// </summary>
public enum ExportFormat
{
    /// <summary>
    /// PDF document
    /// </summary>
    Pdf = 0,
    
    /// <summary>
    /// Excel workbook
    /// </summary>
    Excel = 1,
    
    /// <summary>
    /// CSV file
    /// </summary>
    Csv = 2,
    
    /// <summary>
    /// JSON document
    /// </summary>
    Json = 3,
    
    /// <summary>
    /// HTML document
    /// </summary>
    Html = 4
}

/// <summary>
/// Data retention compliance status values
/// </summary>
public enum RetentionComplianceStatus
{
    /// <summary>
    /// Compliant with retention rules
    /// </summary>
    Compliant = 0,
    
    /// <summary>
    /// Close to violating retention rules
    /// </summary>
    Warning = 1,
    
    /// <summary>
    /// Retention rules violated
    /// </summary>
    Violation = 2,
    
    /// <summary>
    /// Status unknown
    /// </summary>
    Unknown = 3
}

/// <summary>
/// Report schedule frequencies
/// </summary>
public enum ScheduleFrequency
{
    /// <summary>
    /// Every day
    /// </summary>
    Daily = 0,
    
    /// <summary>
    /// Every week
    /// </summary>
    Weekly = 1,
    
    /// <summary>
    /// Every month
    /// </summary>
    Monthly = 2,
    
    /// <summary>
    /// Every quarter
    /// </summary>
    Quarterly = 3,
    
    /// <summary>
    /// Every year
    /// </summary>
    Annually = 4
}
