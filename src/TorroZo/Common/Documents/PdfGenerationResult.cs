using TorroZo.Data;

namespace TorroZo.Common.Documents;

/// <summary>
/// The state of one PDF job, stored Pending when queued (Failed when the broker does not take it) and updated by the PDF worker; keeps the job for retries
/// </summary>
[DbCollection("pdf_generation_results")]
public class PdfGenerationResult : BaseEntity
{
    public string JobId { get; set; } = string.Empty;
    public PdfGenerationStatus Status { get; set; }
    public PdfDocumentType DocumentType { get; set; }
    public DbObjectId OwnerMerchantId { get; set; }
    public PdfGenerationJob? OriginalJob { get; set; }
    public DateTime StartedAtUtc { get; set; }
    public string? CorrelationId { get; set; }
    public Dictionary<string, string>? Metadata { get; set; }
    public int RetryCount { get; set; }
}
