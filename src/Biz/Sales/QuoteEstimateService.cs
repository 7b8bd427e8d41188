/*
 * Builds quote responses in memory. Create works out line totals, a subtotal, a 10 percent tax and
 * a total from the request items, while get and list return fixed sample quotes. Conversion
 * fetches a quote through get and marks that object as turned into an order.
 */
using Microsoft.Extensions.Logging;
using TorroZo.Common.Biz.Sales;

namespace TorroZo.Services.Biz.Sales;

/// <summary>
/// Service for managing quotes and estimates
/// </summary>
public class QuoteEstimateService
{
    public QuoteEstimateService(ILogger<QuoteEstimateService> logger)
    {
    }

    public async Task<QuoteResponse> CreateQuoteAsync(
        CreateQuoteRequest request, DbObjectId merchantId, DbObjectId userId)
    {
        await Task.CompletedTask;

        // The discount is taken once per line, not per unit, and a null discount counts as 0; for
        // lines (50 × 2 − 10) and (30 × 1) the subtotal is 90 + 30 = 120, and no items give 0.
        var subtotal = request.Items.Sum(x => (x.UnitPrice * x.Quantity) - (x.Discount ?? 0));
        // Tax is charged on the subtotal after discounts: 120 gives 12 tax and a total of 132.
        var tax = subtotal * 0.10m; // 10% tax
        var total = subtotal + tax;

        return new QuoteResponse
        {
            Id = DbObjectId.NewId(),
            QuoteNumber = $"QT-{DateTime.UtcNow:yyyyMMdd}-{DateTime.UtcNow.Ticks % 10000}",
            CustomerId = new DbObjectId(request.CustomerId),
            CustomerName = "Sample Customer",
            Status = QuoteStatus.Draft,
            Items = request.Items.Select(x => new QuoteLineResponse
            {
                ProductId = new DbObjectId(x.ProductId),
                ProductName = "Product",
                Sku = "SKU-001",
                Quantity = x.Quantity,
                UnitPrice = x.UnitPrice,
                Discount = x.Discount ?? 0,
                LineTotal = (x.UnitPrice * x.Quantity) - (x.Discount ?? 0)
            }).ToList(),
            Subtotal = subtotal,
            Tax = tax,
            Total = total,
            ValidUntil = request.ValidUntil,
            Notes = request.Notes,
            CreatedOnUtc = DateTime.UtcNow
        };
    }

    public async Task<QuoteResponse?> GetQuoteByIdAsync(string id, DbObjectId merchantId)
    {
        await Task.CompletedTask;
        // The fixed figures keep the 10 percent rule: 1000 plus 100 tax gives 1100; Items is not
        // filled in.
        return new QuoteResponse
        {
            Id = new DbObjectId(id),
            QuoteNumber = "QT-20251008-1001",
            CustomerId = DbObjectId.NewId(),
            CustomerName = "Sample Customer",
            Status = QuoteStatus.Sent,
            Subtotal = 1000,
            Tax = 100,
            Total = 1100,
            ValidUntil = DateTime.UtcNow.AddDays(30),
            CreatedOnUtc = DateTime.UtcNow.AddDays(-2)
        };
    }

    public async Task<(List<QuoteResponse> Quotes, int TotalCount)> ListQuotesAsync(
        ListQuotesRequest request, DbObjectId merchantId)
    {
        await Task.CompletedTask;
        var quotes = new List<QuoteResponse>
        {
            new() { Id = DbObjectId.NewId(), QuoteNumber = "QT-20251008-1001", CustomerId = DbObjectId.NewId(), CustomerName = "Customer A", Status = QuoteStatus.Sent, Total = 1100, ValidUntil = DateTime.UtcNow.AddDays(30), CreatedOnUtc = DateTime.UtcNow.AddDays(-2) }
        };
        // TotalCount is the list length, 1.
        return (quotes, quotes.Count);
    }

    public async Task<QuoteResponse?> ConvertQuoteToOrderAsync(string id, ConvertQuoteToOrderRequest request, DbObjectId merchantId)
    {
        var quote = await GetQuoteByIdAsync(id, merchantId);
        // GetQuoteByIdAsync always returns a quote here, so this branch is always taken.
        if (quote != null)
        {
            // The fetched object itself is changed and returned, with a new order id and the
            // conversion time stamped.
            quote.Status = QuoteStatus.ConvertedToOrder;
            quote.OrderId = DbObjectId.NewId();
            quote.ConvertedToOrderOnUtc = DateTime.UtcNow;
        }
        return quote;
    }
}
