/*
 * Turns document requests into PDF generation jobs. Each job is recorded as a Pending result in
 * the repository and then published to a message queue. The three Generate methods build jobs for
 * subscription invoices, payment receipts and contracts, each with a unique job id, a default
 * template, A4 options and a storage path, and all of them go through QueuePdfGenerationAsync.
 * Status is read back by job id, and RetryFailedJobAsync re-queues a stored job under a new
 * numbered id.
 */
using Microsoft.Extensions.Logging;
using TorroZo.Common.Documents;
using TorroZo.Data.Repositories.Documents;

namespace TorroZo.Services.Documents;

/// <summary>
/// Service for queuing PDF generation jobs to RabbitMQ
/// </summary>
public class PdfGenerationQueueService : IOEliteService
{
    private const string PdfGenerateQueue = "pdf.generate";
    private const string PdfExchange = "torrozo.documents";

    private readonly PdfGenerationResultRepository _resultRepository;
    private readonly ILogger<PdfGenerationQueueService> _logger;
    /// <summary>
    /// When no queue client is injected, jobs are still recorded but never published, and they stay
    /// Pending.
    /// </summary>
    private readonly Rest? _restmeQueue; // Optional for RabbitMQ

    public PdfGenerationQueueService(
        PdfGenerationResultRepository resultRepository,
        ILogger<PdfGenerationQueueService> logger,
        Rest? restmeQueue = null)
    {
        _resultRepository = resultRepository;
        _logger = logger;
        _restmeQueue = restmeQueue;
    }

    public async Task<string> QueuePdfGenerationAsync(PdfGenerationJob job)
    {

        // The merchant id is parsed before anything is written, so a malformed id throws without
        // leaving a result record behind.
        if (!DbObjectId.TryParse(job.OwnerMerchantId, out var merchantId))
        {
            throw new ArgumentException("Invalid merchant ID: " + job.OwnerMerchantId);
        }

        // Create initial result record
        var result = new PdfGenerationResult
        {
            JobId = job.JobId,
            Status = PdfGenerationStatus.Pending,
            DocumentType = job.DocumentType,
            OwnerMerchantId = merchantId,
            OriginalJob = job,
            StartedAtUtc = DateTime.UtcNow,
            CorrelationId = job.CorrelationId,
            Metadata = job.Metadata,
            RetryCount = job.RetryCount
        };

        // The record is written before publishing, so GetJobStatusAsync can find the job from the
        // start; a failed publish marks this same record Failed rather than removing it.
        await _resultRepository.CreateAsync(result);

        // Queue to RabbitMQ - ALWAYS for scalable PDF generation
        if (_restmeQueue != null)
        {
            var queued = await _restmeQueue.QueuemeAsync(
                job,
                PdfGenerateQueue,
                "pdf",
                PdfExchange,
                true,
                false,
                false,
                "direct",
                true
            );

            // A false return from the queue client is treated as a hard failure: the stored status
            // becomes Failed, which makes the job eligible for RetryFailedJobAsync, and the caller
            // gets an InvalidOperationException.
            if (queued)
                _logger.LogInformation("PDF generation job {JobId} queued for document type {DocumentType}",
                    job.JobId, job.DocumentType);
            else
            {
                _logger.LogError("Failed to queue PDF generation job {JobId}", job.JobId);
                result.Status = PdfGenerationStatus.Failed;
                await _resultRepository.UpdateAsync(result);
                throw new InvalidOperationException($"Failed to queue PDF generation job {job.JobId}");
            }
        }
        else
        {
            // Fallback: Log warning about missing queue service
            _logger.LogWarning("PDF generation job {JobId} created but not queued - RabbitMQ not configured",
                             job.JobId);
        }
        
        // The returned id is the job's own JobId, which callers pass to GetJobStatusAsync or
        // RetryFailedJobAsync.
        return job.JobId;
    }

    public async Task<PdfGenerationResult?> GetJobStatusAsync(string jobId)
    {
        // Returns null when no record has that job id.
        return await _resultRepository.GetByJobIdAsync(jobId);
    }

    /// <summary>
    /// Queue subscription invoice PDF generation
    /// </summary>
    public async Task<string> GenerateSubscriptionInvoicePdfAsync(
        string subscriptionId,
        object invoiceData,
        string ownerMerchantId,
        string? templateId = null)
    {
        // The GUID suffix keeps ids unique when the same subscription is invoiced more than once.
        // The data is serialized with System.Text.Json here, and files go under a per-merchant,
        // per-subscription folder named for the current UTC year and month.
        var job = new PdfGenerationJob
        {
            JobId = $"sub-invoice-{subscriptionId}-{Guid.NewGuid()}",
            DocumentType = PdfDocumentType.SubscriptionInvoice,
            TemplateId = templateId ?? "system-subscription-invoice-template", // System template ID
            OwnerMerchantId = ownerMerchantId,
            DataJson = System.Text.Json.JsonSerializer.Serialize(invoiceData),
            Options = new PdfGenerationOptions
            {
                Format = "A4",
                DisplayHeaderFooter = true,
                PrintBackground = true,
                Margins = new PdfMargins { Top = 20, Right = 15, Bottom = 20, Left = 15 }
            },
            Storage = new PdfStorageOptions
            {
                Provider = PdfStorageProvider.AwsS3,
                StoragePath = $"invoices/{ownerMerchantId}/{subscriptionId}/{DateTime.UtcNow:yyyy-MM}/",
                PublicAccess = false,
                CallbackUrl = null
            },
            CorrelationId = subscriptionId,
            Metadata = new Dictionary<string, string>
            {
                { "entity_type", "Subscription" },
                { "entity_id", subscriptionId }
            }
        };

        return await QueuePdfGenerationAsync(job);
    }

    /// <summary>
    /// Queue payment receipt PDF generation
    /// </summary>
    public async Task<string> GeneratePaymentReceiptPdfAsync(
        string paymentId,
        object receiptData,
        string ownerMerchantId,
        string? templateId = null)
    {
        // Receipts get A4 settings without explicit margins and are filed per merchant and UTC
        // month rather than per payment; the payment id still appears in the job id, the
        // correlation id and the metadata.
        var job = new PdfGenerationJob
        {
            JobId = $"payment-receipt-{paymentId}-{Guid.NewGuid()}",
            DocumentType = PdfDocumentType.PaymentReceipt,
            TemplateId = templateId ?? "system-payment-receipt-template", // System template ID
            OwnerMerchantId = ownerMerchantId,
            DataJson = System.Text.Json.JsonSerializer.Serialize(receiptData),
            Options = new PdfGenerationOptions
            {
                Format = "A4",
                DisplayHeaderFooter = true,
                PrintBackground = true
            },
            Storage = new PdfStorageOptions
            {
                Provider = PdfStorageProvider.AwsS3,
                StoragePath = $"receipts/{ownerMerchantId}/{DateTime.UtcNow:yyyy-MM}/",
                PublicAccess = false
            },
            CorrelationId = paymentId,
            Metadata = new Dictionary<string, string>
            {
                { "entity_type", "Payment" },
                { "entity_id", paymentId }
            }
        };

        return await QueuePdfGenerationAsync(job);
    }

    /// <summary>
    /// Queue contract PDF generation
    /// </summary>
    public async Task<string> GenerateContractPdfAsync(
        string contractId,
        object contractData,
        string ownerMerchantId,
        string? templateId = null)
    {
        // Contracts are filed per merchant and UTC year only.
        var job = new PdfGenerationJob
        {
            JobId = $"contract-{contractId}-{Guid.NewGuid()}",
            DocumentType = PdfDocumentType.ContractDocument,
            TemplateId = templateId ?? "system-contract-template", // System template ID
            OwnerMerchantId = ownerMerchantId,
            DataJson = System.Text.Json.JsonSerializer.Serialize(contractData),
            Options = new PdfGenerationOptions
            {
                Format = "A4",
                DisplayHeaderFooter = true,
                PrintBackground = true
            },
            Storage = new PdfStorageOptions
            {
                Provider = PdfStorageProvider.AwsS3,
                StoragePath = $"contracts/{ownerMerchantId}/{DateTime.UtcNow:yyyy}/",
                PublicAccess = false
            },
            CorrelationId = contractId,
            Metadata = new Dictionary<string, string>
            {
                { "entity_type", "Contract" },
                { "entity_id", contractId }
            }
        };

        return await QueuePdfGenerationAsync(job);
    }

    /// <summary>
    /// Retry a failed PDF generation job
    /// </summary>
    public async Task<string> RetryFailedJobAsync(string jobId)
    {
        // A missing record, a status other than Failed or Cancelled, or a record without its
        // original job each throws a plain Exception.
        var originalResult = await _resultRepository.GetByJobIdAsync(jobId);
        if (originalResult == null)
        {
            throw new Exception($"Job {jobId} not found");
        }

        if (originalResult.Status != PdfGenerationStatus.Failed &&
            originalResult.Status != PdfGenerationStatus.Cancelled)
        {
            throw new Exception($"Job {jobId} is not in failed state");
        }

        if (originalResult.OriginalJob == null)
        {
            throw new Exception($"Job {jobId} has no original job data");
        }

        // Create retry job, named from the first job's id so a retry of a retry is "-retry-2", not "-retry-1-retry-1"
        var retryJob = originalResult.OriginalJob;
        // Example: retrying "contract-7-abc-retry-1" with RetryCount 1 cuts at the last "-retry-"
        // to get "contract-7-abc" and gives "contract-7-abc-retry-2"; retrying "contract-7-abc"
        // with RetryCount 0 keeps the id whole and gives "contract-7-abc-retry-1".
        var firstJobId = originalResult.RetryCount > 0 ? jobId[..jobId.LastIndexOf("-retry-", StringComparison.Ordinal)] : jobId;
        retryJob.JobId = $"{firstJobId}-retry-{originalResult.RetryCount + 1}";
        // The stored OriginalJob object itself is changed and re-queued, so the new record carries
        // the higher RetryCount while the old record is not saved again and keeps its status under
        // the old id.
        retryJob.RetryCount = originalResult.RetryCount + 1;

        return await QueuePdfGenerationAsync(retryJob);
    }
}
