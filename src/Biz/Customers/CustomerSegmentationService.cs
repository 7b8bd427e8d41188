/*
 * Builds segment and segment-membership responses entirely in memory, with no storage behind them.
 * CreateSegmentAsync copies the request into a new Draft segment. GetSegmentAsync returns the same
 * fixed RFM segment for whatever id it is given. UpdateSegmentAsync starts from that fixed
 * segment, so an update never reflects an earlier create. The two list methods return fixed
 * two-element lists whose total count is the list length.
 */
using Microsoft.Extensions.Logging;
using TorroZo.Common.Biz.Customers;

namespace TorroZo.Services.Biz.Customers;

public class CustomerSegmentationService
{
    public CustomerSegmentationService(ILogger<CustomerSegmentationService> logger)
    {
    }

    /// <summary>
    /// Each call mints a new id, so calling twice with the same request gives two different
    /// segments. Status always starts as Draft with CustomerCount 0. Task.FromResult hands back an
    /// already completed task, so the await never waits on I/O.
    /// </summary>
    public async Task<SegmentResponse> CreateSegmentAsync(CreateSegmentRequest request, DbObjectId merchantId, DbObjectId userId)
    {
        return await Task.FromResult(new SegmentResponse
        {
            Id = DbObjectId.NewId(),
            Name = request.Name,
            Type = request.Type,
            Description = request.Description,
            Criteria = request.Criteria,
            Status = SegmentStatus.Draft,
            CustomerCount = 0,
            CreatedOnUtc = DateTime.UtcNow
        });
    }

    /// <summary>
    /// Only Id comes from the caller. Every other field is fixed, and CreatedOnUtc is thirty days
    /// before the call. The result is never null, so a caller cannot tell a missing segment from a
    /// real one.
    /// </summary>
    public async Task<SegmentResponse> GetSegmentAsync(DbObjectId segmentId, DbObjectId merchantId)
    {
        return await Task.FromResult(new SegmentResponse
        {
            Id = segmentId,
            Name = "High Value Customers",
            Type = SegmentType.RFM,
            Status = SegmentStatus.Active,
            CustomerCount = 1250,
            CreatedOnUtc = DateTime.UtcNow.AddDays(-30)
        });
    }

    /// <summary>
    /// Both entries get fresh ids on every call, and TotalCount is segments.Count, which is always
    /// 2.
    /// </summary>
    public async Task<(List<SegmentResponse> Items, int TotalCount)> ListSegmentsAsync(ListSegmentsRequest request, DbObjectId merchantId)
    {
        var segments = new List<SegmentResponse>
        {
            new()
            {
                Id = DbObjectId.NewId(),
                Name = "VIP Customers",
                Type = SegmentType.RFM,
                Status = SegmentStatus.Active,
                CustomerCount = 500
            },
            new()
            {
                Id = DbObjectId.NewId(),
                Name = "Cart Abandoners",
                Type = SegmentType.Behavioral,
                Status = SegmentStatus.Active,
                CustomerCount = 2300
            }
        };

        return await Task.FromResult((segments, segments.Count));
    }

    public async Task<SegmentResponse> UpdateSegmentAsync(DbObjectId segmentId, UpdateSegmentRequest request, DbObjectId merchantId, DbObjectId userId)
    {
        // The segment to update comes from GetSegmentAsync, so the update applies to its fixed
        // values rather than to anything stored.
        var segment = await GetSegmentAsync(segmentId, merchantId);
        
        // A null Name keeps the current name, while an empty string replaces it. Status changes
        // only when the nullable carries a value.
        if (request.Name != null)
            segment.Name = request.Name;
        
        if (request.Status.HasValue)
            segment.Status = request.Status.Value;
        
        // UpdatedOnUtc is stamped even when the request changes nothing.
        segment.UpdatedOnUtc = DateTime.UtcNow;
        
        return segment;
    }

    public async Task<(List<SegmentCustomerResponse> Items, int TotalCount)> GetSegmentCustomersAsync(
        DbObjectId segmentId, 
        SegmentCustomersRequest request, 
        DbObjectId merchantId)
    {
        // Both customers get fresh ids per call. Their join dates are 15 and 10 days before the
        // call, and the count returned beside them is 2.
        var customers = new List<SegmentCustomerResponse>
        {
            new()
            {
                CustomerId = DbObjectId.NewId(),
                CustomerName = "John Doe",
                Email = "john@example.com",
                JoinedSegmentOnUtc = DateTime.UtcNow.AddDays(-15)
            },
            new()
            {
                CustomerId = DbObjectId.NewId(),
                CustomerName = "Jane Smith",
                Email = "jane@example.com",
                JoinedSegmentOnUtc = DateTime.UtcNow.AddDays(-10)
            }
        };

        return await Task.FromResult((customers, customers.Count));
    }
}
