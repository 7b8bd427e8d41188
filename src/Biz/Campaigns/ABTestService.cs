/*
 * Manages the single A/B test attached to a campaign. Every method finds the test through
 * GetByCampaignIdAsync with the campaign and merchant ids, so callers pass the campaign id, not
 * the test id. A test is created in Draft once the campaign is confirmed and no test exists for
 * it, then edited field by field, read back as results, and closed by declaring variant A or B the
 * winner. Failure is signalled by returning null rather than by throwing, and each write returns
 * the repository's saved object mapped through MapToDetailResponse.
 */
using TorroZo.Common;
using TorroZo.Common.Biz.Campaigns;
using TorroZo.Common.Global;
using TorroZo.Data.Repositories.Biz.Campaigns;
using TorroZo.Services;

namespace TorroZo.Services.Biz.Campaigns;

public class ABTestService : IOEliteService
{
    private readonly ABTestRepository _repository;
    /// <summary>
    /// Used only to confirm that the campaign exists before a test is created.
    /// </summary>
    private readonly CampaignRepository _campaignRepository;

    public ABTestService(
        OeCore oeCore,
        ABTestRepository repository,
        CampaignRepository campaignRepository)
    {
        _repository = repository;
        _campaignRepository = campaignRepository;
    }

    /// <summary>
    /// Create A/B test for a campaign
    /// </summary>
    public async Task<ABTestDetailResponse?> CreateABTestAsync(DbObjectId campaignId, DbObjectId merchantId, CreateABTestRequest request, DbObjectId userId)
    {
        // Verify campaign exists
        var campaign = await _campaignRepository.GetByIdAsync(campaignId, merchantId);
        // A null return here and at the two later checks covers three different cases: a missing
        // campaign, an existing test and a failed insert. The caller cannot tell these apart.
        if (campaign == null)
        {
            return null;
        }

        // Check if A/B test already exists
        var existingABTest = await _repository.GetByCampaignIdAsync(campaignId, merchantId);
        if (existingABTest != null)
        {
            return null; // A/B test already exists for this campaign
        }

        // Request values are copied without range checks, so VariantAPercentage, DurationHours,
        // MinimumSampleSize and ConfidenceLevel are stored as sent. StartedOnUtc, results and the
        // winner are not set here.
        var abTest = new Common.Biz.Campaigns.ABTest
        {
            CampaignId = campaignId,
            OwnerMerchantId = merchantId,
            Name = request.Name,
            Description = request.Description,
            VariantAPercentage = request.VariantAPercentage,
            VariantAConfigJson = request.VariantAConfigJson,
            VariantBConfigJson = request.VariantBConfigJson,
            DurationHours = request.DurationHours,
            MinimumSampleSize = request.MinimumSampleSize,
            ConfidenceLevel = request.ConfidenceLevel,
            Status = Common.Biz.Campaigns.ABTestStatus.Draft
        };

        var created = await _repository.CreateAsync(abTest, userId);
        return created != null ? MapToDetailResponse(created) : null;
    }

    /// <summary>
    /// Get A/B test by campaign ID
    /// </summary>
    public async Task<ABTestDetailResponse?> GetABTestAsync(DbObjectId campaignId, DbObjectId merchantId)
    {
        var abTest = await _repository.GetByCampaignIdAsync(campaignId, merchantId);
        return abTest != null ? MapToDetailResponse(abTest) : null;
    }

    /// <summary>
    /// Update A/B test
    /// </summary>
    public async Task<ABTestDetailResponse?> UpdateABTestAsync(DbObjectId campaignId, DbObjectId merchantId, UpdateABTestRequest request)
    {
        var abTest = await _repository.GetByCampaignIdAsync(campaignId, merchantId);
        if (abTest == null)
        {
            return null;
        }

        // This is a partial update: a null request field leaves the stored value unchanged, so no
        // field can be cleared through this method. Status is not touched, so a test can be edited
        // in any status, including after a winner is declared.
        if (request.Name != null)
            abTest.Name = request.Name;
        if (request.Description != null)
            abTest.Description = request.Description;
        if (request.VariantAPercentage != null)
            abTest.VariantAPercentage = request.VariantAPercentage.Value;
        if (request.VariantAConfigJson != null)
            abTest.VariantAConfigJson = request.VariantAConfigJson;
        if (request.VariantBConfigJson != null)
            abTest.VariantBConfigJson = request.VariantBConfigJson;
        if (request.DurationHours != null)
            abTest.DurationHours = request.DurationHours.Value;
        if (request.MinimumSampleSize != null)
            abTest.MinimumSampleSize = request.MinimumSampleSize.Value;
        if (request.ConfidenceLevel != null)
            abTest.ConfidenceLevel = request.ConfidenceLevel.Value;
        if (request.Notes != null)
            abTest.Notes = request.Notes;

        var updated = await _repository.UpdateAsync(abTest);
        return updated != null ? MapToDetailResponse(updated) : null;
    }

    /// <summary>
    /// Get A/B test results
    /// </summary>
    public async Task<ABTestResultsResponse?> GetResultsAsync(DbObjectId campaignId, DbObjectId merchantId)
    {
        // Results are read straight from the stored test and nothing is computed here, so
        // ResultsJson, IsSignificant and WinningVariant hold whatever was last saved.
        var abTest = await _repository.GetByCampaignIdAsync(campaignId, merchantId);
        if (abTest == null)
        {
            return null;
        }

        return new ABTestResultsResponse
        {
            Id = abTest.Id,
            CampaignId = abTest.CampaignId,
            Name = abTest.Name,
            Status = abTest.Status,
            StartedOnUtc = abTest.StartedOnUtc,
            EndedOnUtc = abTest.EndedOnUtc,
            ResultsJson = abTest.ResultsJson,
            IsSignificant = abTest.IsSignificant,
            WinningVariant = abTest.WinningVariant,
            ConfidenceLevel = abTest.ConfidenceLevel,
            Notes = abTest.Notes
        };
    }

    /// <summary>
    /// Declare A/B test winner
    /// </summary>
    public async Task<ABTestDetailResponse?> DeclareWinnerAsync(DbObjectId campaignId, DbObjectId merchantId, DeclareWinnerRequest request)
    {
        var abTest = await _repository.GetByCampaignIdAsync(campaignId, merchantId);
        if (abTest == null)
        {
            return null;
        }

        // The comparison is exact and case-sensitive, so "a", " A" or "VariantA" each return null
        // and leave the test unchanged.
        if (request.WinningVariant != "A" && request.WinningVariant != "B")
        {
            return null; // Invalid variant
        }

        // Declaring a winner does not look at IsSignificant, MinimumSampleSize or the current
        // status, so a Draft test can be closed with a winner. Declaring again overwrites the
        // variant and the timestamp.
        abTest.WinningVariant = request.WinningVariant;
        abTest.WinnerDeclaredOnUtc = DateTime.UtcNow;
        abTest.Status = Common.Biz.Campaigns.ABTestStatus.WinnerDeclared;

        // Notes are replaced only when the request supplies them; otherwise the earlier notes are
        // kept.
        if (request.Notes != null)
            abTest.Notes = request.Notes;

        var updated = await _repository.UpdateAsync(abTest);
        return updated != null ? MapToDetailResponse(updated) : null;
    }

    /// <summary>
    /// Copies every stored field one to one, including the audit timestamps. A field added to the
    /// test must also be added here to reach the response.
    /// </summary>
    private static ABTestDetailResponse MapToDetailResponse(Common.Biz.Campaigns.ABTest abTest)
    {
        return new ABTestDetailResponse
        {
            Id = abTest.Id,
            CampaignId = abTest.CampaignId,
            OwnerMerchantId = abTest.OwnerMerchantId,
            Name = abTest.Name,
            Description = abTest.Description,
            Status = abTest.Status,
            VariantAPercentage = abTest.VariantAPercentage,
            VariantAConfigJson = abTest.VariantAConfigJson,
            VariantBConfigJson = abTest.VariantBConfigJson,
            StartedOnUtc = abTest.StartedOnUtc,
            EndedOnUtc = abTest.EndedOnUtc,
            DurationHours = abTest.DurationHours,
            MinimumSampleSize = abTest.MinimumSampleSize,
            ResultsJson = abTest.ResultsJson,
            ConfidenceLevel = abTest.ConfidenceLevel,
            IsSignificant = abTest.IsSignificant,
            WinningVariant = abTest.WinningVariant,
            WinnerDeclaredOnUtc = abTest.WinnerDeclaredOnUtc,
            Notes = abTest.Notes,
            CreatedOnUtc = abTest.CreatedOnUtc,
            UpdatedOnUtc = abTest.UpdatedOnUtc
        };
    }
}
