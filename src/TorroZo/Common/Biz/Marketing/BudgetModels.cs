/*
 * Shapes for marketing budgets: create, list and forecast requests, and responses for one budget,
 * a page of budgets and a forecast with dated points. Budget ids travel as strings here, not as
 * DbObjectId.
 */
namespace TorroZo.Common.Biz.Marketing;

/// <summary>
/// Has no members, so an allocation that is sent or returned carries no data beyond how many there
/// are.
/// </summary>
public class BudgetAllocation
{
}

public class ForecastDataPoint
{
    public DateTime Date { get; set; }
    public decimal ProjectedSpend { get; set; }
    public decimal ProjectedRemaining { get; set; }
}

public class CreateBudgetRequest
{
    public string BudgetName { get; set; } = string.Empty;
    public string Period { get; set; } = string.Empty;
    public decimal TotalBudget { get; set; }
    public DateTime PeriodStart { get; set; }
    public DateTime PeriodEnd { get; set; }
    public List<BudgetAllocation>? Allocations { get; set; }
    /// <summary>
    /// Nullable, so a budget can be created with no alert threshold.
    /// </summary>
    public decimal? AlertThreshold { get; set; }
}

public class ListBudgetsRequest
{
    public int Page { get; set; } = 1;
    public int PageSize { get; set; } = 20;
}

public class BudgetForecastRequest
{
    public string? BudgetId { get; set; }
    public int ForecastDays { get; set; }
}

public class BudgetResponse
{
    public string Id { get; set; } = string.Empty;
    public string BudgetName { get; set; } = string.Empty;
    public string Period { get; set; } = string.Empty;
    public decimal TotalBudget { get; set; }
    /// <summary>
    /// Spent, remaining and utilization appear only in responses, because CreateBudgetRequest has
    /// no matching fields.
    /// </summary>
    public decimal SpentAmount { get; set; }
    public decimal RemainingAmount { get; set; }
    public decimal UtilizationPercentage { get; set; }
    public DateTime PeriodStart { get; set; }
    public DateTime PeriodEnd { get; set; }
    public List<BudgetAllocation> Allocations { get; set; } = new();
    public decimal? AlertThreshold { get; set; }
    public bool IsActive { get; set; }
    public DateTime CreatedOnUtc { get; set; }
}

public class BudgetForecastResponse
{
    public string BudgetId { get; set; } = string.Empty;
    public string BudgetName { get; set; } = string.Empty;
    public decimal CurrentSpend { get; set; }
    public decimal TotalBudget { get; set; }
    public decimal ProjectedSpend { get; set; }
    public decimal ProjectedRemaining { get; set; }
    /// <summary>
    /// Plain fields with no calculation here, so the burn rate, the days until depletion,
    /// WillExceedBudget and the projections hold whatever value their producer set.
    /// </summary>
    public decimal DailyBurnRate { get; set; }
    public int DaysUntilDepletion { get; set; }
    public bool WillExceedBudget { get; set; }
    public List<ForecastDataPoint> ForecastData { get; set; } = new();
}

public class PagedBudgetsResult
{
    public List<BudgetResponse> Items { get; set; } = new();
    public int TotalCount { get; set; }
    public int Page { get; set; }
    public int PageSize { get; set; }
}
