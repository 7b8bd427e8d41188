/*
 * Answers price-rule and discount-code requests by building response objects in memory. Create
 * methods copy the request fields and add a fresh id and the current UTC time, while get, list and
 * validate return fixed sample values. No state is kept between calls, so get and list results
 * never reflect an earlier create.
 */
using Microsoft.Extensions.Logging;
using TorroZo.Common.Biz.Sales;

namespace TorroZo.Services.Biz.Sales;

/// <summary>
/// Service for managing pricing rules and discount codes
/// </summary>
public class PricingDiscountService
{
    public PricingDiscountService(ILogger<PricingDiscountService> logger)
    {
    }

    // Price Rules
    public async Task<PriceRuleResponse> CreatePriceRuleAsync(CreatePriceRuleRequest request, DbObjectId merchantId)
    {
        // Awaiting an already completed task finishes at once, so the method runs synchronously
        // while keeping its async signature.
        await Task.CompletedTask;
        // The id comes from DbObjectId.NewId on every call, so two calls with the same request
        // give two responses with different ids.
        return new PriceRuleResponse
        {
            Id = DbObjectId.NewId(),
            Name = request.Name,
            Type = request.Type,
            Value = request.Value,
            IsActive = request.IsActive,
            CreatedOnUtc = DateTime.UtcNow
        };
    }

    public async Task<PriceRuleResponse?> GetPriceRuleByIdAsync(string id, DbObjectId merchantId)
    {
        await Task.CompletedTask;
        // Only the id comes from the caller; name, type, value and active flag are fixed as a 20
        // percent Summer Sale rule, and an object is always returned, never null.
        return new PriceRuleResponse
        {
            Id = new DbObjectId(id),
            Name = "Summer Sale",
            Type = PriceRuleType.Percentage,
            Value = 20,
            IsActive = true,
            CreatedOnUtc = DateTime.UtcNow
        };
    }

    public async Task<(List<PriceRuleResponse> Rules, int TotalCount)> ListPriceRulesAsync(
        ListPriceRulesRequest request, DbObjectId merchantId)
    {
        await Task.CompletedTask;
        var rules = new List<PriceRuleResponse>
        {
            new() { Id = DbObjectId.NewId(), Name = "Summer Sale", Type = PriceRuleType.Percentage, Value = 20, IsActive = true, CreatedOnUtc = DateTime.UtcNow }
        };
        // TotalCount is taken from the list itself, so it is always 1 here.
        return (rules, rules.Count);
    }

    // Discount Codes
    public async Task<DiscountCodeResponse> CreateDiscountCodeAsync(CreateDiscountCodeRequest request, DbObjectId merchantId)
    {
        await Task.CompletedTask;
        // UsedCount starts at 0 for a new code, while MaxUses and the start and end dates are
        // copied as given.
        return new DiscountCodeResponse
        {
            Id = DbObjectId.NewId(),
            Code = request.Code,
            Type = request.Type,
            Value = request.Value,
            UsedCount = 0,
            MaxUses = request.MaxUses,
            IsActive = request.IsActive,
            StartDate = request.StartDate,
            EndDate = request.EndDate,
            CreatedOnUtc = DateTime.UtcNow
        };
    }

    public async Task<DiscountCodeResponse?> GetDiscountCodeByIdAsync(string id, DbObjectId merchantId)
    {
        await Task.CompletedTask;
        // StartDate and EndDate are not set here, so they keep their default values; the usage
        // figures 15 of 100 are fixed.
        return new DiscountCodeResponse
        {
            Id = new DbObjectId(id),
            Code = "SUMMER20",
            Type = DiscountType.Percentage,
            Value = 20,
            UsedCount = 15,
            MaxUses = 100,
            IsActive = true,
            CreatedOnUtc = DateTime.UtcNow
        };
    }

    public async Task<(List<DiscountCodeResponse> Codes, int TotalCount)> ListDiscountCodesAsync(
        ListDiscountCodesRequest request, DbObjectId merchantId)
    {
        await Task.CompletedTask;
        var codes = new List<DiscountCodeResponse>
        {
            new() { Id = DbObjectId.NewId(), Code = "SUMMER20", Type = DiscountType.Percentage, Value = 20, UsedCount = 15, MaxUses = 100, IsActive = true, CreatedOnUtc = DateTime.UtcNow }
        };
        // TotalCount equals the length of the one-item list.
        return (codes, codes.Count);
    }

    public async Task<DiscountCodeResponse?> ValidateDiscountCodeAsync(ValidateDiscountCodeRequest request, DbObjectId merchantId)
    {
        await Task.CompletedTask;
        // Any code in the request comes back as an active 20 percent discount with a new id on
        // each call, so this never returns null.
        return new DiscountCodeResponse
        {
            Id = DbObjectId.NewId(),
            Code = request.Code,
            Type = DiscountType.Percentage,
            Value = 20,
            UsedCount = 15,
            MaxUses = 100,
            IsActive = true,
            CreatedOnUtc = DateTime.UtcNow
        };
    }
}
