/*
 * Builds return and refund records for a merchant and returns them as ReturnResponse objects, each
 * constructed in memory from the request plus generated ids, timestamps and fixed values, with no
 * reads from or writes to storage. The only shared state is the injected logger, so the methods
 * need no call order and each result stands alone. An id passed to a lookup, approval or refund is
 * echoed back, while order ids and item product ids are new on every call. Every method writes one
 * information log entry first and then completes synchronously.
 */
using Microsoft.Extensions.Logging;
using TorroZo.Common.Biz.Sales;

namespace TorroZo.Services.Biz.Sales;

/// <summary>
/// Merchant-facing service for managing returns and refunds
/// </summary>
public class ReturnsRefundsService
{
    private readonly ILogger<ReturnsRefundsService> _logger;

    /// <summary>
    /// Stores the logger that every method uses for its single structured information entry.
    /// </summary>
    public ReturnsRefundsService(ILogger<ReturnsRefundsService> logger)
    {
        _logger = logger;
    }

    #region Returns Management

    /// <summary>
    /// Create a new return request
    /// </summary>
    public async Task<ReturnResponse> CreateReturnAsync(CreateReturnRequest request, DbObjectId merchantId, DbObjectId customerId)
    {
        // request.OrderId is read here before anything else, so a null request fails at this line
        // with a NullReferenceException.
        _logger.LogInformation("Creating return request for order {OrderId}", request.OrderId);

        var returnId = DbObjectId.NewId();

        // Both numbers use the current UTC date plus Ticks modulo 10000, printed without padding,
        // so the suffix runs from 0 to 9999 and can be shorter than four digits. For example,
        // ticks ending in 0042 give RMA-yyyyMMdd-42. Each item's refund is 29.99 times its
        // quantity, so 3 units give 89.97. Only items in Resellable condition are marked for
        // restocking, and a null request.Items makes Select throw.
        var returnRequest = new ReturnResponse
        {
            Id = returnId,
            RmaNumber = $"RMA-{DateTime.UtcNow:yyyyMMdd}-{DateTime.UtcNow.Ticks % 10000}",
            OrderId = new DbObjectId(request.OrderId),
            OrderNumber = $"ORD-{DateTime.UtcNow:yyyyMMdd}-{DateTime.UtcNow.Ticks % 10000}", // Placeholder
            Status = ReturnStatus.Pending,
            Items = request.Items.Select(item => new ReturnItemResponse
            {
                ProductId = DbObjectId.NewId(),
                ProductName = "Sample Product",
                Sku = $"SKU-{DateTime.UtcNow.Ticks % 10000}",
                Quantity = item.Quantity,
                Condition = item.Condition,
                RefundAmount = 29.99m * item.Quantity,
                RestockToInventory = item.Condition == ReturnItemCondition.Resellable
            }).ToList(),
            Reason = request.Reason,
            CustomerNotes = request.CustomerNotes,
            CreatedOnUtc = DateTime.UtcNow,
            RefundStatus = RefundStatus.Pending
        };

        // Awaiting an already completed task adds no real asynchrony, so the method returns its
        // result at once.
        await Task.CompletedTask;
        return returnRequest;
    }

    /// <summary>
    /// Get return by ID
    /// </summary>
    public async Task<ReturnResponse?> GetReturnByIdAsync(DbObjectId returnId, DbObjectId merchantId)
    {
        _logger.LogInformation("Retrieving return {ReturnId}", returnId);

        // Only returnId comes from the caller. The item list is empty and RefundAmount is the
        // fixed 89.97, so the total is not a sum of items. Creation time is set two days before
        // now.
        var returnRequest = new ReturnResponse
        {
            Id = returnId,
            RmaNumber = $"RMA-{DateTime.UtcNow:yyyyMMdd}-{DateTime.UtcNow.Ticks % 10000}",
            OrderId = DbObjectId.NewId(),
            OrderNumber = $"ORD-{DateTime.UtcNow:yyyyMMdd}-{DateTime.UtcNow.Ticks % 10000}",
            Status = ReturnStatus.Pending,
            Items = new List<ReturnItemResponse>(),
            Reason = ReturnReason.DefectiveItem,
            CreatedOnUtc = DateTime.UtcNow.AddDays(-2),
            RefundStatus = RefundStatus.Pending,
            RefundAmount = 89.97m
        };

        await Task.CompletedTask;
        return returnRequest;
    }

    /// <summary>
    /// List returns with filtering
    /// </summary>
    public async Task<(List<ReturnResponse> Returns, int TotalCount)> ListReturnsAsync(
        ListReturnsRequest request,
        DbObjectId merchantId)
    {
        _logger.LogInformation("Listing returns - Page: {Page}, PageSize: {PageSize}", request.Page, request.PageSize);

        // Placeholder data
        var returns = Enumerable.Range(1, request.PageSize).Select(i => new ReturnResponse
        {
            Id = DbObjectId.NewId(),
            RmaNumber = $"RMA-{DateTime.UtcNow:yyyyMMdd}-{i:D4}",
            OrderId = DbObjectId.NewId(),
            OrderNumber = $"ORD-{DateTime.UtcNow:yyyyMMdd}-{DateTime.UtcNow.Ticks % 10000}",
            Status = (ReturnStatus)((i % 8) * 10),
            Items = new List<ReturnItemResponse>(),
            Reason = (ReturnReason)((i % 8) * 10),
            CreatedOnUtc = DateTime.UtcNow.AddDays(-i),
            RefundAmount = 29.99m * ((i % 5) + 1),
            RefundStatus = i % 2 == 0 ? RefundStatus.Completed : RefundStatus.Pending
        }).ToList();

        await Task.CompletedTask;
        // The total count is always 250, whatever the request holds.
        return (returns, 250); // Total count placeholder
    }

    /// <summary>
    /// Approve or reject return
    /// </summary>
    public async Task<ReturnResponse> ApproveReturnAsync(
        DbObjectId returnId,
        ApproveReturnRequest request,
        DbObjectId merchantId,
        DbObjectId userId)
    {
        _logger.LogInformation("Approving/rejecting return {ReturnId}: {Approved}", returnId, request.Approved);

        // Status depends only on request.Approved. If request.Items is null, the item list is
        // empty and RefundAmount is 0. Otherwise each item becomes a Resellable, restocked line
        // with its ApprovedQuantity, and the total is the sum of the item refunds, so 10.00 and
        // 15.50 give 25.50.
        var returnRequest = new ReturnResponse
        {
            Id = returnId,
            RmaNumber = $"RMA-{DateTime.UtcNow:yyyyMMdd}-{DateTime.UtcNow.Ticks % 10000}",
            OrderId = DbObjectId.NewId(),
            OrderNumber = $"ORD-{DateTime.UtcNow:yyyyMMdd}-{DateTime.UtcNow.Ticks % 10000}",
            Status = request.Approved ? ReturnStatus.Approved : ReturnStatus.Rejected,
            Items = request.Items?.Select(item => new ReturnItemResponse
            {
                ProductId = DbObjectId.NewId(),
                ProductName = "Sample Product",
                Sku = $"SKU-{DateTime.UtcNow.Ticks % 10000}",
                Quantity = item.ApprovedQuantity,
                Condition = ReturnItemCondition.Resellable,
                RefundAmount = item.RefundAmount,
                RestockToInventory = true
            }).ToList() ?? new List<ReturnItemResponse>(),
            Reason = ReturnReason.DefectiveItem,
            CreatedOnUtc = DateTime.UtcNow.AddDays(-2),
            InternalNotes = request.Notes,
            RefundAmount = request.Items?.Sum(i => i.RefundAmount) ?? 0,
            RefundStatus = RefundStatus.Pending
        };

        await Task.CompletedTask;
        return returnRequest;
    }

    /// <summary>
    /// Process refund for return
    /// </summary>
    public async Task<ReturnResponse> ProcessRefundAsync(
        DbObjectId returnId,
        ProcessRefundRequest request,
        DbObjectId merchantId,
        DbObjectId userId)
    {
        _logger.LogInformation("Processing refund {Amount} for return {ReturnId}", request.RefundAmount, returnId);

        // Always reports the return as Refunded with a Completed refund stamped now. Amount and
        // notes are copied from the request, and RefundMethod holds the enum member name of
        // request.Method.
        var returnRequest = new ReturnResponse
        {
            Id = returnId,
            RmaNumber = $"RMA-{DateTime.UtcNow:yyyyMMdd}-{DateTime.UtcNow.Ticks % 10000}",
            OrderId = DbObjectId.NewId(),
            OrderNumber = $"ORD-{DateTime.UtcNow:yyyyMMdd}-{DateTime.UtcNow.Ticks % 10000}",
            Status = ReturnStatus.Refunded,
            Items = new List<ReturnItemResponse>(),
            Reason = ReturnReason.DefectiveItem,
            CreatedOnUtc = DateTime.UtcNow.AddDays(-5),
            ProcessedOnUtc = DateTime.UtcNow,
            RefundAmount = request.RefundAmount,
            RefundStatus = RefundStatus.Completed,
            RefundMethod = request.Method.ToString(),
            InternalNotes = request.Notes
        };

        await Task.CompletedTask;
        return returnRequest;
    }

    #endregion
}
