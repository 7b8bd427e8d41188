/*
 * Serves one merchant's customer segments: search, read, create, partial update, delete and
 * recount, with each repository call carrying merchantId along with any segment id. Repository
 * records are copied field by field into list summaries or detail responses. Create rejects a name
 * the merchant already uses. Update and Refresh return null when the lookup finds nothing. Refresh
 * refuses static segments unless forced, counts members from the stored criteria and saves the new
 * count.
 */
using Microsoft.Extensions.Logging;
using TorroZo.Common.Biz.Marketing;
using TorroZo.Data.Repositories.Biz.Marketing;

namespace TorroZo.Services.Biz.Marketing;

public class CustomerSegmentService : IOEliteService
{
    /// <summary>
    /// Every read and write goes through this repository. The service itself adds only the
    /// duplicate-name check, the static-segment guard, logging and the mapping to responses.
    /// </summary>
    private readonly CustomerSegmentRepository _repository;
    private readonly ILogger<CustomerSegmentService> _logger;

    public CustomerSegmentService(
        CustomerSegmentRepository repository,
        ILogger<CustomerSegmentService> logger)
    {
        _repository = repository;
        _logger = logger;
    }

    /// <summary>
    /// Search for segments with filters.
    /// </summary>
    public async Task<CustomerSegmentListResponse> SearchSegmentsAsync(
        DbObjectId merchantId,
        bool? isActive = null,
        bool? isDynamic = null,
        List<string>? tags = null,
        int pageNumber = 1,
        int pageSize = 20)
    {
        // Null filters are passed on as null. pageNumber and pageSize are forwarded unchecked and
        // echoed back, so page 3 of size 20 reports PageNumber 3 and PageSize 20 whatever rows
        // come back.
        var segments = await _repository.SearchAsync(
            merchantId, isActive, isDynamic, tags, pageNumber, pageSize);

        var summaries = segments.Select(s => new CustomerSegmentSummary
        {
            Id = s.Id,
            Name = s.Name,
            Description = s.Description,
            CustomerCount = s.CustomerCount,
            EstimatedReach = s.EstimatedReach,
            IsActive = s.IsActive,
            IsDynamic = s.IsDynamic,
            CreatedOnUtc = s.CreatedOnUtc,
            LastRefreshedOnUtc = s.LastRefreshedOnUtc
        }).ToList();

        // TotalCount is taken from the paged result's TotalRecordsCount, not from the number of
        // summaries mapped here.
        return new CustomerSegmentListResponse
        {
            Segments = summaries,
            TotalCount = segments.TotalRecordsCount,
            PageNumber = pageNumber,
            PageSize = pageSize
        };
    }

    /// <summary>
    /// Get segment by ID with full details.
    /// </summary>
    public async Task<CustomerSegmentDetailResponse?> GetByIdAsync(
        DbObjectId segmentId,
        DbObjectId merchantId)
    {
        // The lookup pairs the segment id with merchantId. When it yields nothing the method
        // returns null instead of throwing.
        var segment = await _repository.GetByIdAsync(segmentId, merchantId);
        
        if (segment == null)
        {
            return null;
        }

        // Unlike the search summaries, the detail response also carries CriteriaJson,
        // RefreshFrequency, Tags and the audit fields.
        return new CustomerSegmentDetailResponse
        {
            Id = segment.Id,
            Name = segment.Name,
            Description = segment.Description,
            CriteriaJson = segment.CriteriaJson,
            CustomerCount = segment.CustomerCount,
            EstimatedReach = segment.EstimatedReach,
            IsActive = segment.IsActive,
            IsDynamic = segment.IsDynamic,
            RefreshFrequency = segment.RefreshFrequency,
            Tags = segment.Tags,
            CreatedOnUtc = segment.CreatedOnUtc,
            UpdatedOnUtc = segment.UpdatedOnUtc,
            LastRefreshedOnUtc = segment.LastRefreshedOnUtc,
            CreatedBy = segment.CreatedBy,
            UpdatedBy = segment.UpdatedBy
        };
    }

    /// <summary>
    /// Create a new customer segment.
    /// </summary>
    public async Task<CustomerSegmentDetailResponse> CreateAsync(
        CreateCustomerSegmentRequest request,
        DbObjectId merchantId,
        DbObjectId userId)
    {
        // Check if segment with same name exists
        var existing = await _repository.GetByNameAsync(request.Name, merchantId);
        // The name check runs before anything is built or saved, so a duplicate name for this
        // merchant throws and nothing is created.
        if (existing != null)
        {
            throw new InvalidOperationException($"Segment with name '{request.Name}' already exists");
        }

        // New segments start active with CustomerCount and EstimatedReach at 0. In this service
        // the count changes only through RefreshSegmentAsync.
        var segment = new CustomerSegment
        {
            Name = request.Name,
            Description = request.Description,
            CriteriaJson = request.CriteriaJson,
            IsDynamic = request.IsDynamic,
            RefreshFrequency = request.RefreshFrequency,
            Tags = request.Tags,
            IsActive = true,
            CustomerCount = 0,
            EstimatedReach = 0,
            OwnerMerchantId = merchantId
        };

        // The response is mapped from the object the repository returns, not from the local
        // segment, so values it fills in, such as Id or the audit fields, come through.
        var created = await _repository.CreateAsync(segment, userId);

        _logger.LogInformation(
            "Customer segment created: {SegmentId} for merchant {MerchantId}",
            created.Id, merchantId);

        return new CustomerSegmentDetailResponse
        {
            Id = created.Id,
            Name = created.Name,
            Description = created.Description,
            CriteriaJson = created.CriteriaJson,
            CustomerCount = created.CustomerCount,
            EstimatedReach = created.EstimatedReach,
            IsActive = created.IsActive,
            IsDynamic = created.IsDynamic,
            RefreshFrequency = created.RefreshFrequency,
            Tags = created.Tags,
            CreatedOnUtc = created.CreatedOnUtc,
            UpdatedOnUtc = created.UpdatedOnUtc,
            LastRefreshedOnUtc = created.LastRefreshedOnUtc,
            CreatedBy = created.CreatedBy,
            UpdatedBy = created.UpdatedBy
        };
    }

    /// <summary>
    /// Update a customer segment.
    /// </summary>
    public async Task<CustomerSegmentDetailResponse> UpdateAsync(
        DbObjectId segmentId,
        UpdateCustomerSegmentRequest request,
        DbObjectId merchantId,
        DbObjectId userId)
    {
        var segment = await _repository.GetByIdAsync(segmentId, merchantId);
        
        // The return type is non-nullable, yet a missing segment yields null here, so callers need
        // a null check.
        if (segment == null)
        {
            return null!;
        }

        // Update fields
        if (request.Name != null) segment.Name = request.Name;
        // Together with the Name check above, a field is overwritten only when the request
        // supplies it. A null request field leaves the stored value as it is, so this path cannot
        // clear a field to null, while an empty string or empty Tags list does replace it.
        if (request.Description != null) segment.Description = request.Description;
        if (request.CriteriaJson != null) segment.CriteriaJson = request.CriteriaJson;
        if (request.IsDynamic.HasValue) segment.IsDynamic = request.IsDynamic.Value;
        if (request.RefreshFrequency.HasValue) segment.RefreshFrequency = request.RefreshFrequency;
        if (request.Tags != null) segment.Tags = request.Tags;
        if (request.IsActive.HasValue) segment.IsActive = request.IsActive.Value;

        var updated = await _repository.UpdateAsync(segment, userId);

        _logger.LogInformation(
            "Customer segment updated: {SegmentId} for merchant {MerchantId}",
            segmentId, merchantId);

        return new CustomerSegmentDetailResponse
        {
            Id = updated.Id,
            Name = updated.Name,
            Description = updated.Description,
            CriteriaJson = updated.CriteriaJson,
            CustomerCount = updated.CustomerCount,
            EstimatedReach = updated.EstimatedReach,
            IsActive = updated.IsActive,
            IsDynamic = updated.IsDynamic,
            RefreshFrequency = updated.RefreshFrequency,
            Tags = updated.Tags,
            CreatedOnUtc = updated.CreatedOnUtc,
            UpdatedOnUtc = updated.UpdatedOnUtc,
            LastRefreshedOnUtc = updated.LastRefreshedOnUtc,
            CreatedBy = updated.CreatedBy,
            UpdatedBy = updated.UpdatedBy
        };
    }

    /// <summary>
    /// Delete a customer segment.
    /// </summary>
    public async Task<bool> DeleteAsync(DbObjectId segmentId, DbObjectId merchantId)
    {
        // The repository's boolean passes straight through. The log entry is written only for
        // true, so a false result leaves no log.
        var result = await _repository.DeleteAsync(segmentId, merchantId);

        if (result)
        {
            _logger.LogInformation(
                "Customer segment deleted: {SegmentId} for merchant {MerchantId}",
                segmentId, merchantId);
        }

        return result;
    }

    /// <summary>
    /// Refresh segment customer count.
    /// </summary>
    public async Task<RefreshSegmentResponse> RefreshSegmentAsync(
        DbObjectId segmentId,
        DbObjectId merchantId,
        bool forceRefresh = false)
    {
        // As in UpdateAsync, a segment not found for this merchant gives null despite the
        // non-nullable return type.
        var segment = await _repository.GetByIdAsync(segmentId, merchantId);
        
        if (segment == null)
        {
            return null!;
        }

        // With IsDynamic false and forceRefresh false this throws InvalidOperationException.
        // forceRefresh true lets any segment through.
        if (!segment.IsDynamic && !forceRefresh)
        {
            throw new InvalidOperationException("Cannot refresh a static segment without force flag");
        }

        // Captured before the update so the response can show the change, for example
        // PreviousCount 120 and NewCount 135.
        var previousCount = segment.CustomerCount;
        
        // The inner CountCustomersAsync call completes first, evaluating the stored CriteriaJson
        // for this merchant, and its result becomes the count argument. NewCount then comes from
        // the segment UpdateCustomerCountAsync returns, and EstimatedReach is not touched.
        var updated = await _repository.UpdateCustomerCountAsync(
            segmentId, merchantId, await _repository.CountCustomersAsync(merchantId, segment.CriteriaJson));

        _logger.LogInformation(
            "Customer segment refreshed: {SegmentId} for merchant {MerchantId}, count: {Count}",
            segmentId, merchantId, updated.CustomerCount);

        // Falls back to the current UTC time only when the returned segment has no
        // LastRefreshedOnUtc.
        return new RefreshSegmentResponse
        {
            PreviousCount = previousCount,
            NewCount = updated.CustomerCount,
            RefreshedOnUtc = updated.LastRefreshedOnUtc ?? DateTime.UtcNow
        };
    }

    /// <summary>
    /// Get segments needing refresh.
    /// </summary>
    public async Task<List<CustomerSegmentSummary>> GetSegmentsNeedingRefreshAsync(
        DbObjectId merchantId,
        SegmentRefreshFrequency frequency)
    {
        // Which segments are due for the given frequency is decided by the repository query. This
        // method only maps them to the same summary shape SearchSegmentsAsync uses.
        var segments = await _repository.GetDynamicSegmentsNeedingRefreshAsync(merchantId, frequency);
        
        return segments.Select(s => new CustomerSegmentSummary
        {
            Id = s.Id,
            Name = s.Name,
            Description = s.Description,
            CustomerCount = s.CustomerCount,
            EstimatedReach = s.EstimatedReach,
            IsActive = s.IsActive,
            IsDynamic = s.IsDynamic,
            CreatedOnUtc = s.CreatedOnUtc,
            LastRefreshedOnUtc = s.LastRefreshedOnUtc
        }).ToList();
    }
}
