/*
 * Turns stored campaign analytics records into responses for one campaign, for a set of campaigns,
 * or for a whole merchant. Each method reads through the two repositories held in fields. The
 * analytics repository supplies metrics, and the campaign repository confirms that a campaign
 * exists and supplies its name and creation time. Every lookup passes the merchant id along with
 * the campaign id. Nothing is written or cached between calls, so the methods can be used in any
 * order.
 */
using TorroZo.Common.Biz.Campaigns;
using TorroZo.Common.Biz.Marketing;
using TorroZo.Common.Global;
using TorroZo.Data.Repositories.Biz.Campaigns;
using TorroZo.Data.Repositories.Biz.Marketing;

namespace TorroZo.Services.Biz.Marketing;

/// <summary>
/// Service for managing campaign analytics and performance tracking
/// </summary>
public class CampaignAnalyticsService : IOEliteService
{
	/// <summary>
	/// Source of analytics records, queried by one campaign, by a list of campaigns, or by merchant
	/// and date range.
	/// </summary>
	private readonly CampaignAnalyticsRepository _repository;
	/// <summary>
	/// Used to confirm a campaign exists and to read its name and creation time.
	/// </summary>
	private readonly CampaignRepository _campaignRepository;

	public CampaignAnalyticsService(
		OeCore oeCore,
		CampaignAnalyticsRepository repository,
		CampaignRepository campaignRepository)
	{
		_repository = repository;
		_campaignRepository = campaignRepository;
	}

	/// <summary>
	/// Gets campaign analytics summary
	/// </summary>
	public async Task<CampaignAnalyticsSummaryResponse?> GetCampaignAnalyticsAsync(DbObjectId campaignId, DbObjectId merchantId)
	{
		// The campaign is checked first, and an unknown campaign yields null. A known campaign
		// with no analytics record still yields a response. Its counts and rates keep their
		// default values, and its period runs from the campaign's creation to now.
		var campaign = await _campaignRepository.GetByIdAsync(campaignId, merchantId);
		if (campaign == null)
			return null;

		var analytics = await _repository.GetByCampaignIdAsync(campaignId, merchantId);
		if (analytics == null)
		{
			// Return empty analytics if none exist
			return new CampaignAnalyticsSummaryResponse
			{
				CampaignId = campaignId.ToString(),
				CampaignName = campaign.Name,
				PeriodStartUtc = campaign.CreatedOnUtc,
				PeriodEndUtc = DateTime.UtcNow
			};
		}

		return new CampaignAnalyticsSummaryResponse
		{
			CampaignId = analytics.CampaignId.ToString(),
			CampaignName = campaign.Name,
			EmailsSent = analytics.EmailsSent,
			EmailsDelivered = analytics.EmailsDelivered,
			UniqueOpens = analytics.UniqueOpens,
			UniqueClicks = analytics.UniqueClicks,
			Unsubscribes = analytics.Unsubscribes,
			DeliveryRate = analytics.DeliveryRate,
			OpenRate = analytics.OpenRate,
			ClickRate = analytics.ClickRate,
			ClickToOpenRate = analytics.ClickToOpenRate,
			ConversionRate = analytics.ConversionRate,
			Conversions = analytics.Conversions,
			TotalRevenue = analytics.TotalRevenue,
			AverageOrderValue = analytics.AverageOrderValue,
			ROI = analytics.ROI,
			PeriodStartUtc = analytics.PeriodStartUtc,
			PeriodEndUtc = analytics.PeriodEndUtc
		};
	}

	/// <summary>
	/// Gets detailed analytics for a campaign
	/// </summary>
	public async Task<CampaignAnalyticsDetailResponse?> GetCampaignAnalyticsDetailAsync(DbObjectId campaignId, DbObjectId merchantId)
	{
		// Unlike the summary, this does not look up the campaign. A null result means only that no
		// analytics record was found for this campaign and merchant.
		var analytics = await _repository.GetByCampaignIdAsync(campaignId, merchantId);
		if (analytics == null)
			return null;

		return MapToDetailResponse(analytics);
	}

	/// <summary>
	/// Compares performance across multiple campaigns
	/// </summary>
	public async Task<CampaignPerformanceComparisonResponse> CompareCampaignsAsync(
		DbObjectId merchantId,
		CampaignPerformanceComparisonRequest request)
	{
		// Incoming ids are strings and are converted to DbObjectId before the batch query.
		var campaignIds = request.CampaignIds.Select(id => new DbObjectId(id)).ToList();
		var analyticsList = await _repository.GetByCampaignIdsAsync(campaignIds, merchantId);

		var campaigns = new List<CampaignAnalyticsSummaryResponse>();
		// Keeps records whose period overlaps the requested window, and a missing bound leaves
		// that side open. With a window from day 10 to day 20, a record for days 15–25 is kept (25
		// ≥ 10 and 15 ≤ 20), while one for days 1–9 is dropped.
		foreach (var analytics in analyticsList.Where(a => (request.StartDateUtc == null || a.PeriodEndUtc >= request.StartDateUtc) && (request.EndDateUtc == null || a.PeriodStartUtc <= request.EndDateUtc)))
		{
			// Makes one campaign lookup per kept record. A record whose campaign is not found is
			// left out of the comparison rather than failing the whole call.
			var campaign = await _campaignRepository.GetByIdAsync(analytics.CampaignId, merchantId);
			if (campaign != null)
			{
				campaigns.Add(new CampaignAnalyticsSummaryResponse
				{
					CampaignId = analytics.CampaignId.ToString(),
					CampaignName = campaign.Name,
					EmailsSent = analytics.EmailsSent,
					EmailsDelivered = analytics.EmailsDelivered,
					UniqueOpens = analytics.UniqueOpens,
					UniqueClicks = analytics.UniqueClicks,
					Unsubscribes = analytics.Unsubscribes,
					DeliveryRate = analytics.DeliveryRate,
					OpenRate = analytics.OpenRate,
					ClickRate = analytics.ClickRate,
					ClickToOpenRate = analytics.ClickToOpenRate,
					ConversionRate = analytics.ConversionRate,
					Conversions = analytics.Conversions,
					TotalRevenue = analytics.TotalRevenue,
					AverageOrderValue = analytics.AverageOrderValue,
					ROI = analytics.ROI,
					PeriodStartUtc = analytics.PeriodStartUtc,
					PeriodEndUtc = analytics.PeriodEndUtc
				});
			}
		}

		// The 30-day default only labels the response. It is not applied to the filter above,
		// where a null bound stays open.
		return new CampaignPerformanceComparisonResponse
		{
			Campaigns = campaigns,
			ComparisonPeriodStart = request.StartDateUtc ?? DateTime.UtcNow.AddDays(-30),
			ComparisonPeriodEnd = request.EndDateUtc ?? DateTime.UtcNow
		};
	}

	/// <summary>
	/// Gets time-series analytics for a campaign
	/// </summary>
	public async Task<CampaignTimeSeriesAnalyticsResponse> GetTimeSeriesAnalyticsAsync(
		DbObjectId campaignId,
		DbObjectId merchantId,
		string granularity = "daily")
	{
		// A missing campaign throws ArgumentException here, whereas the summary method returns
		// null for the same case.
		var campaign = await _campaignRepository.GetByIdAsync(campaignId, merchantId);
		if (campaign == null)
			throw new ArgumentException("Campaign not found");

		var dataPoints = new List<AnalyticsTimeSeriesDataPoint>();

		return new CampaignTimeSeriesAnalyticsResponse
		{
			CampaignId = campaignId.ToString(),
			CampaignName = campaign.Name,
			Granularity = granularity,
			DataPoints = dataPoints,
			PeriodStartUtc = campaign.CreatedOnUtc,
			PeriodEndUtc = DateTime.UtcNow
		};
	}

	/// <summary>
	/// Gets merchant analytics overview
	/// </summary>
	public async Task<MerchantAnalyticsOverviewResponse> GetMerchantOverviewAsync(
		DbObjectId merchantId,
		DateTime? startDate = null,
		DateTime? endDate = null)
	{
		// The start and end dates reach the repository as given, possibly null. The one-month
		// default below only fills the reported period.
		var analyticsList = await _repository.GetByMerchantAsync(merchantId, startDate, endDate);

		// Campaign counts use distinct ids because the list may hold several records for one
		// campaign. A campaign counts as active if any of its records has EmailsSent above 0.
		// Averages are plain means over records, not weighted by volume: open rates 0.2 and 0.4
		// give 0.3 whatever each record sent. The Any() guards return 0 for an empty list because
		// Enumerable.Average throws on an empty sequence.
		var overview = new MerchantAnalyticsOverviewResponse
		{
			TotalCampaigns = analyticsList.Select(a => a.CampaignId).Distinct().Count(),
			ActiveCampaigns = analyticsList.Where(a => a.EmailsSent > 0).Select(a => a.CampaignId).Distinct().Count(),
			TotalEmailsSent = analyticsList.Sum(a => a.EmailsSent),
			TotalConversions = analyticsList.Sum(a => a.Conversions),
			TotalRevenue = analyticsList.Sum(a => a.TotalRevenue),
			AverageOpenRate = analyticsList.Any() ? analyticsList.Average(a => a.OpenRate) : 0,
			AverageClickRate = analyticsList.Any() ? analyticsList.Average(a => a.ClickRate) : 0,
			AverageConversionRate = analyticsList.Any() ? analyticsList.Average(a => a.ConversionRate) : 0,
			AverageROI = analyticsList.Any() ? analyticsList.Average(a => a.ROI) : 0,
			PeriodStartUtc = startDate ?? DateTime.UtcNow.AddMonths(-1),
			PeriodEndUtc = endDate ?? DateTime.UtcNow
		};

		return overview;
	}

	/// <summary>
	/// Copies a record field for field into the detail response, with Id and CampaignId converted
	/// to strings. The breakdown JSON strings are passed through unparsed.
	/// </summary>
	private CampaignAnalyticsDetailResponse MapToDetailResponse(CampaignAnalytics analytics)
	{
		return new CampaignAnalyticsDetailResponse
		{
			Id = analytics.Id.ToString(),
			CampaignId = analytics.CampaignId.ToString(),
			PeriodStartUtc = analytics.PeriodStartUtc,
			PeriodEndUtc = analytics.PeriodEndUtc,
			EmailsSent = analytics.EmailsSent,
			EmailsDelivered = analytics.EmailsDelivered,
			EmailsBounced = analytics.EmailsBounced,
			EmailsOpened = analytics.EmailsOpened,
			UniqueOpens = analytics.UniqueOpens,
			EmailsClicked = analytics.EmailsClicked,
			UniqueClicks = analytics.UniqueClicks,
			Unsubscribes = analytics.Unsubscribes,
			SpamComplaints = analytics.SpamComplaints,
			TotalEngagements = analytics.TotalEngagements,
			UniqueEngagements = analytics.UniqueEngagements,
			Conversions = analytics.Conversions,
			UniqueConversions = analytics.UniqueConversions,
			ConversionValue = analytics.ConversionValue,
			ConversionCurrencyCode = analytics.ConversionCurrencyCode,
			TotalRevenue = analytics.TotalRevenue,
			AverageOrderValue = analytics.AverageOrderValue,
			OrdersGenerated = analytics.OrdersGenerated,
			DeliveryRate = analytics.DeliveryRate,
			OpenRate = analytics.OpenRate,
			ClickRate = analytics.ClickRate,
			ClickToOpenRate = analytics.ClickToOpenRate,
			ConversionRate = analytics.ConversionRate,
			BounceRate = analytics.BounceRate,
			UnsubscribeRate = analytics.UnsubscribeRate,
			CampaignCost = analytics.CampaignCost,
			ROI = analytics.ROI,
			DeviceBreakdownJson = analytics.DeviceBreakdownJson,
			EmailClientBreakdownJson = analytics.EmailClientBreakdownJson,
			GeographicBreakdownJson = analytics.GeographicBreakdownJson,
			CreatedOnUtc = analytics.CreatedOnUtc,
			UpdatedOnUtc = analytics.UpdatedOnUtc
		};
	}
}
