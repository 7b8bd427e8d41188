/*
 * A PDF render request and its status values: the job carries the document type, template, owner
 * and JSON data, plus render options and where the finished file goes.
 */
namespace TorroZo.Common.Documents;

public enum PdfDocumentType
{
    SubscriptionInvoice,
    PaymentReceipt,
    ContractDocument
}

public enum PdfGenerationStatus
{
    /// <summary>
    /// Pending is value 0, so a status that nothing has set reads as Pending.
    /// </summary>
    Pending,
    Processing,
    Completed,
    Failed,
    Cancelled
}

public enum PdfStorageProvider
{
    /// <summary>
    /// AwsS3 is the only member and value 0, so a new PdfStorageOptions already names it.
    /// </summary>
    AwsS3
}

/// <summary>A PDF to render from a template and data: the message sent to pdf.generate, kept in its result for retries</summary>
public class PdfGenerationJob
{
    public string JobId { get; set; } = string.Empty;
    public PdfDocumentType DocumentType { get; set; }
    public string TemplateId { get; set; } = string.Empty;
    public string OwnerMerchantId { get; set; } = string.Empty;
    /// <summary>
    /// The template data is held as JSON text, not as an object.
    /// </summary>
    public string DataJson { get; set; } = string.Empty;
    public PdfGenerationOptions Options { get; set; } = new();
    public PdfStorageOptions Storage { get; set; } = new();
    public string? CorrelationId { get; set; }
    public Dictionary<string, string>? Metadata { get; set; }
    public int RetryCount { get; set; }
}

public class PdfGenerationOptions
{
    public string Format { get; set; } = string.Empty;
    public bool DisplayHeaderFooter { get; set; }
    public bool PrintBackground { get; set; }
    /// <summary>
    /// Margins is nullable, so a job can leave them out entirely.
    /// </summary>
    public PdfMargins? Margins { get; set; }
}

public class PdfMargins
{
    public int Top { get; set; }
    public int Right { get; set; }
    public int Bottom { get; set; }
    public int Left { get; set; }
}

/// <summary>Where the PDF worker stores the rendered file</summary>
public class PdfStorageOptions
{
    public PdfStorageProvider Provider { get; set; }
    public string StoragePath { get; set; } = string.Empty;
    public bool PublicAccess { get; set; }
    public string? CallbackUrl { get; set; }
}
