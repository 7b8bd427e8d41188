/*
 * Data shapes for search reporting with no logic of their own: TrendingSearchDto pairs a query
 * with its count and score, and SearchAnalytics gathers totals, two rates, a reporting period and
 * a list of PopularQueryDto entries.
 */
using System;
using System.Collections.Generic;

namespace TorroZo.Services.Biz.Search;

public class TrendingSearchDto
{
    public string Query { get; set; } = string.Empty;
    public int SearchCount { get; set; }
    public decimal TrendingScore { get; set; }
}

public class SearchAnalytics
{
    public int TotalSearches { get; set; }
    public int SearchesWithResults { get; set; }
    public int SearchesWithClicks { get; set; }
    public decimal ClickThroughRate { get; set; }
    public decimal ZeroResultRate { get; set; }
    public List<PopularQueryDto> PopularQueries { get; set; } = new();
    public DateTime PeriodStart { get; set; }
    public DateTime PeriodEnd { get; set; }
}

public class PopularQueryDto
{
    public string Query { get; set; } = string.Empty;
    public int Count { get; set; }
}
