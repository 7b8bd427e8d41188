/*
 * Provides merchant-scoped campaign operations: paged search, fetch by id, create, partial update,
 * status change, delete and lookup by segment. Each method passes the merchant id to
 * CampaignRepository with its other arguments and maps the returned Campaign entities into
 * CampaignSummary or CampaignDetailResponse objects. A missing result comes back as null, or false
 * for delete. Writes log an information entry after the repository call returns.
 */
using Microsoft.Extensions.Logging;
using TorroZo.Common.Biz.Campaigns;
using TorroZo.Data.Repositories.Biz.Campaigns;

namespace TorroZo.Services.Biz.Campaigns;

/// <summary>
/// Holds no state of its own beyond the two injected dependencies; every read and write goes
/// through the repository.
/// </summary>
public class CampaignService : IOEliteService
{
    private readonly CampaignRepository _repository;
    private readonly ILogger<CampaignService> _logger;

    public CampaignService(CampaignRepository repository, ILogger<CampaignService> logger)
    {
        _repository = repository;
        _logger = logger;
    }

    /// <summary>
    /// Paging values go to the repository unchanged and are echoed back as given, so the defaults
    /// mean page 1 with 20 items.
    /// </summary>
    public async Task<CampaignListResponse> SearchCampaignsAsync(
        DbObjectId merchantId,
        CampaignChannelType? channelType = null,
        CampaignExecutionStatus? status = null,
        List<string>? tags = null,
        int pageNumber = 1,
        int pageSize = 20)
    {
        // The result is enumerated for the mapped list and also supplies TotalRecordsCount.
        var campaigns = await _repository.SearchAsync(merchantId, channelType, status, tags, pageNumber, pageSize);
        // TotalCount comes from TotalRecordsCount, not from the length of the mapped list. A null
        // ChannelType becomes the enum's default value, and a null SegmentIds gives a SegmentCount
        // of 0 rather than throwing.
        return new CampaignListResponse
        {
            Campaigns = campaigns.Select(c => new CampaignSummary
            {
                Id = c.Id,
                Name = c.Name,
                Description = c.Description,
                ChannelType = c.ChannelType.GetValueOrDefault(),
                Status = c.Status,
                ScheduledDate = c.ScheduledDate,
                SegmentCount = c.SegmentIds?.Count ?? 0,
                CreatedOnUtc = c.CreatedOnUtc,
                UpdatedOnUtc = c.UpdatedOnUtc
            }).ToList(),
            TotalCount = campaigns.TotalRecordsCount,
            PageNumber = pageNumber,
            PageSize = pageSize
        };
    }

    public async Task<CampaignDetailResponse?> GetByIdAsync(DbObjectId campaignId, DbObjectId merchantId)
    {
        // The merchant id goes to the repository together with the campaign id, and any null
        // result is passed back as null.
        var campaign = await _repository.GetByIdAsync(campaignId, merchantId);
        if (campaign is null) return null;

        return new CampaignDetailResponse
        {
            Id = campaign.Id,
            Name = campaign.Name,
            Description = campaign.Description,
            ChannelType = campaign.ChannelType.GetValueOrDefault(),
            Status = campaign.Status,
            SegmentIds = campaign.SegmentIds,
            ScheduledDate = campaign.ScheduledDate,
            Tags = campaign.Tags,
            TemplateId = campaign.TemplateId,
            MetricsJson = campaign.MetricsJson,
            ABTestConfigJson = campaign.ABTestConfigJson,
            AutomationConfigJson = campaign.AutomationConfigJson,
            CreatedOnUtc = campaign.CreatedOnUtc,
            UpdatedOnUtc = campaign.UpdatedOnUtc
        };
    }

    /// <summary>
    /// The caller supplies the owner and acting user as arguments, not as request fields.
    /// </summary>
    public async Task<CampaignDetailResponse> CreateAsync(CreateCampaignRequest request, DbObjectId merchantId, DbObjectId userId)
    {
        // Status is set to Draft here rather than read from the request, and OwnerMerchantId comes
        // from the merchantId argument.
        var campaign = new Common.Biz.Campaigns.Campaign
        {
            Name = request.Name,
            Description = request.Description,
            ChannelType = request.ChannelType,
            Status = CampaignExecutionStatus.Draft,
            SegmentIds = request.SegmentIds,
            ScheduledDate = request.ScheduledDate,
            Tags = request.Tags,
            TemplateId = request.TemplateId,
            MetricsJson = request.MetricsJson,
            ABTestConfigJson = request.ABTestConfigJson,
            AutomationConfigJson = request.AutomationConfigJson,
            OwnerMerchantId = merchantId
        };

        // Id and the timestamps are read from the entity the repository returns, because the
        // campaign built above does not set them.
        var created = await _repository.CreateAsync(campaign, userId);
        _logger.LogInformation("Campaign created: {CampaignId} for merchant {MerchantId}", created.Id, merchantId);

        // The response is built from the returned entity rather than from the request.
        return new CampaignDetailResponse
        {
            Id = created.Id,
            Name = created.Name,
            Description = created.Description,
            ChannelType = created.ChannelType.GetValueOrDefault(),
            Status = created.Status,
            SegmentIds = created.SegmentIds,
            ScheduledDate = created.ScheduledDate,
            Tags = created.Tags,
            TemplateId = created.TemplateId,
            MetricsJson = created.MetricsJson,
            ABTestConfigJson = created.ABTestConfigJson,
            AutomationConfigJson = created.AutomationConfigJson,
            CreatedOnUtc = created.CreatedOnUtc,
            UpdatedOnUtc = created.UpdatedOnUtc
        };
    }

    /// <summary>
    /// Null means not found, mirroring GetByIdAsync.
    /// </summary>
    public async Task<CampaignDetailResponse?> UpdateAsync(DbObjectId campaignId, UpdateCampaignRequest request, DbObjectId merchantId, DbObjectId userId)
    {
        // The stored campaign is loaded first so the partial changes below merge into its current
        // values.
        var campaign = await _repository.GetByIdAsync(campaignId, merchantId);
        if (campaign is null) return null;

        // Only non-null request fields overwrite stored ones, so this method cannot reset a field
        // to null. For example, a request with only Tags set changes Tags and keeps Name,
        // Description and every other field as stored. Status is never changed here;
        // UpdateStatusAsync does that.
        if (request.Name is not null) campaign.Name = request.Name;
        if (request.Description is not null) campaign.Description = request.Description;
        if (request.ChannelType.HasValue) campaign.ChannelType = request.ChannelType.Value;
        if (request.SegmentIds is not null) campaign.SegmentIds = request.SegmentIds;
        if (request.ScheduledDate.HasValue) campaign.ScheduledDate = request.ScheduledDate;
        if (request.Tags is not null) campaign.Tags = request.Tags;
        if (request.TemplateId.HasValue) campaign.TemplateId = request.TemplateId;
        if (request.MetricsJson is not null) campaign.MetricsJson = request.MetricsJson;
        if (request.ABTestConfigJson is not null) campaign.ABTestConfigJson = request.ABTestConfigJson;
        if (request.AutomationConfigJson is not null) campaign.AutomationConfigJson = request.AutomationConfigJson;

        // The whole merged entity is sent, not just the changed fields.
        var updated = await _repository.UpdateAsync(campaign, userId);
        // The log uses the argument ids, not the ones on the returned entity.
        _logger.LogInformation("Campaign updated: {CampaignId} for merchant {MerchantId}", campaignId, merchantId);

        return new CampaignDetailResponse
        {
            Id = updated.Id,
            Name = updated.Name,
            Description = updated.Description,
            ChannelType = updated.ChannelType.GetValueOrDefault(),
            Status = updated.Status,
            SegmentIds = updated.SegmentIds,
            ScheduledDate = updated.ScheduledDate,
            Tags = updated.Tags,
            TemplateId = updated.TemplateId,
            MetricsJson = updated.MetricsJson,
            ABTestConfigJson = updated.ABTestConfigJson,
            AutomationConfigJson = updated.AutomationConfigJson,
            CreatedOnUtc = updated.CreatedOnUtc,
            UpdatedOnUtc = updated.UpdatedOnUtc
        };
    }

    public async Task<bool> DeleteAsync(DbObjectId campaignId, DbObjectId merchantId)
    {
        // The merchant id is passed along with the campaign id, as in the other calls.
        var deleted = await _repository.DeleteAsync(campaignId, merchantId);
        // Only a reported deletion is logged; a false result returns silently.
        if (deleted)
            _logger.LogInformation("Campaign deleted: {CampaignId} for merchant {MerchantId}", campaignId, merchantId);
        return deleted;
    }

    public async Task<CampaignDetailResponse?> UpdateStatusAsync(DbObjectId campaignId, CampaignExecutionStatus newStatus, DbObjectId merchantId, DbObjectId userId)
    {
        // A single repository call with no prior load. This method does not check the transition,
        // and a null result returns null without logging.
        var campaign = await _repository.UpdateStatusAsync(campaignId, merchantId, newStatus, userId);
        if (campaign is null) return null;

        // Logs the requested status, not the Status read back from the returned entity.
        _logger.LogInformation("Campaign status updated: {CampaignId} to {Status} for merchant {MerchantId}", campaignId, newStatus, merchantId);

        return new CampaignDetailResponse
        {
            Id = campaign.Id,
            Name = campaign.Name,
            Description = campaign.Description,
            ChannelType = campaign.ChannelType.GetValueOrDefault(),
            Status = campaign.Status,
            SegmentIds = campaign.SegmentIds,
            ScheduledDate = campaign.ScheduledDate,
            Tags = campaign.Tags,
            TemplateId = campaign.TemplateId,
            MetricsJson = campaign.MetricsJson,
            ABTestConfigJson = campaign.ABTestConfigJson,
            AutomationConfigJson = campaign.AutomationConfigJson,
            CreatedOnUtc = campaign.CreatedOnUtc,
            UpdatedOnUtc = campaign.UpdatedOnUtc
        };
    }

    public async Task<List<CampaignSummary>> GetBySegmentIdAsync(DbObjectId segmentId, DbObjectId merchantId)
    {
        // Unlike search, there is no paging here: every campaign the repository returns is mapped.
        var campaigns = await _repository.GetBySegmentIdAsync(segmentId, merchantId);
        // Same summary mapping as SearchCampaignsAsync, including the default ChannelType and the
        // zero SegmentCount when SegmentIds is null.
        return campaigns.Select(c => new CampaignSummary
        {
            Id = c.Id,
            Name = c.Name,
            Description = c.Description,
            ChannelType = c.ChannelType.GetValueOrDefault(),
            Status = c.Status,
            ScheduledDate = c.ScheduledDate,
            SegmentCount = c.SegmentIds?.Count ?? 0,
            CreatedOnUtc = c.CreatedOnUtc,
            UpdatedOnUtc = c.UpdatedOnUtc
        }).ToList();
    }
}
