/*
 * Builds marketing budget responses in three independent ways. Creating a budget echoes the
 * request with zero spend. Listing returns a fixed one-item page. Forecasting projects spend
 * linearly from constant figures. The methods share no state and can be called in any order.
 */
using Microsoft.Extensions.Logging;
using TorroZo.Common.Biz.Marketing;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace TorroZo.Services.Biz.Marketing;

/// <summary>
/// Service for managing marketing budgets and spend allocation
/// </summary>
public class BudgetService : IOEliteService
{
    /// <summary>
    /// A new budget starts with nothing spent, so RemainingAmount equals TotalBudget and
    /// utilization is 0. A null Allocations list becomes an empty list, so callers can enumerate it
    /// without a null check.
    /// </summary>
    public async Task<BudgetResponse> CreateBudgetAsync(DbObjectId merchantId, CreateBudgetRequest request)
    {
        await Task.CompletedTask;
        
        return new BudgetResponse
        {
            Id = DbObjectId.NewId().ToString(),
            BudgetName = request.BudgetName,
            Period = request.Period,
            TotalBudget = request.TotalBudget,
            SpentAmount = 0,
            RemainingAmount = request.TotalBudget,
            UtilizationPercentage = 0,
            PeriodStart = request.PeriodStart,
            PeriodEnd = request.PeriodEnd,
            Allocations = request.Allocations ?? new List<BudgetAllocation>(),
            AlertThreshold = request.AlertThreshold,
            IsActive = true,
            CreatedOnUtc = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Page and PageSize are copied from the request. The single item and the TotalCount of 1 are
    /// the same for every request.
    /// </summary>
    public async Task<PagedBudgetsResult> ListBudgetsAsync(
        DbObjectId merchantId,
        ListBudgetsRequest request)
    {
        await Task.CompletedTask; // Mock async
        
        // Mock data
        return new PagedBudgetsResult
        {
            Items = new List<BudgetResponse>
            {
                new()
                {
                    // UtilizationPercentage is a fraction, not a percent: 32000 spent of 50000
                    // gives 0.64, and remaining is 50000 − 32000 = 18000.
                    Id = "1",
                    BudgetName = "Q1 2025 Marketing",
                    Period = "quarterly",
                    TotalBudget = 50000m,
                    SpentAmount = 32000m,
                    RemainingAmount = 18000m,
                    UtilizationPercentage = 0.64m,
                    PeriodStart = new DateTime(2025, 1, 1),
                    PeriodEnd = new DateTime(2025, 3, 31),
                    IsActive = true,
                    CreatedOnUtc = DateTime.UtcNow.AddMonths(-2)
                }
            },
            TotalCount = 1,
            Page = request.Page,
            PageSize = request.PageSize
        };
    }

    public async Task<BudgetForecastResponse> GetBudgetForecastAsync(
        DbObjectId merchantId,
        BudgetForecastRequest request)
    {
        await Task.CompletedTask;
        
        // Mock forecast calculation
        var currentSpend = 32000m;
        var totalBudget = 50000m;
        var dailyBurnRate = 800m; // Average daily spend
        
        // Spend grows linearly. With ForecastDays 30, projected spend is 32000 + 800 × 30 = 56000,
        // so projected remaining is −6000 and WillExceedBudget is true.
        var projectedSpend = currentSpend + (dailyBurnRate * request.ForecastDays);
        var projectedRemaining = totalBudget - projectedSpend;
        // This ignores the forecast window and truncates toward zero: (50000 − 32000) / 800 = 22.5
        // becomes 22.
        var daysUntilDepletion = (int)((totalBudget - currentSpend) / dailyBurnRate);
        
        // A null BudgetId is reported as "1". ForecastData holds one point per day from day 1 to
        // ForecastDays, using the same linear formula as the totals. ForecastDays 0 gives an empty
        // list, and a negative value makes Enumerable.Range throw ArgumentOutOfRangeException.
        return new BudgetForecastResponse
        {
            BudgetId = request.BudgetId ?? "1",
            BudgetName = "Q1 2025 Marketing",
            CurrentSpend = currentSpend,
            TotalBudget = totalBudget,
            ProjectedSpend = projectedSpend,
            ProjectedRemaining = projectedRemaining,
            DailyBurnRate = dailyBurnRate,
            DaysUntilDepletion = daysUntilDepletion,
            WillExceedBudget = projectedSpend > totalBudget,
            ForecastData = Enumerable.Range(1, request.ForecastDays).Select(day => new ForecastDataPoint
            {
                Date = DateTime.UtcNow.AddDays(day),
                ProjectedSpend = currentSpend + (dailyBurnRate * day),
                ProjectedRemaining = totalBudget - (currentSpend + (dailyBurnRate * day))
            }).ToList()
        };
    }
}
