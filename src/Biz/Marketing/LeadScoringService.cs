/*
 * Reads, updates and maps per-merchant lead scores, scoring rules and nurturing campaigns through
 * one repository, turning stored entities into response objects with string ids. A score update
 * reads the stored score (or starts one at zero), adds the requested change, recomputes grade and
 * engagement level from the new total, saves it, and then reads it back through GetLeadScoreAsync.
 * JSON columns for score breakdowns and campaign steps are parsed leniently, so unreadable JSON
 * yields an empty collection rather than an exception. Every repository call passes the merchant
 * id together with the entity id.
 */
using TorroZo.Common.Biz.Marketing;
using TorroZo.Data.Repositories.Biz.Marketing;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace TorroZo.Services.Biz.Marketing;

/// <summary>
/// Stateless apart from the injected repository, so each call depends only on its arguments and
/// what the repository returns.
/// </summary>
public class LeadScoringService : IOEliteService
{
    private readonly LeadScoringRepository _repository;

    public LeadScoringService(LeadScoringRepository repository)
    {
        _repository = repository;
    }

    /// <summary>
    /// Returns null when no score is stored for this lead and merchant pair; otherwise it builds
    /// the response with a parsed breakdown dictionary that maps a label to its points.
    /// </summary>
    public async Task<GetLeadScoreResponse?> GetLeadScoreAsync(DbObjectId leadId, DbObjectId merchantId)
    {
        var score = await _repository.GetLeadScoreAsync(leadId, merchantId);
        
        if (score == null)
            return null;

        var breakdown = new Dictionary<string, int>();
        // A null, malformed or wrongly shaped ScoreBreakdownJson throws inside Deserialize and is
        // swallowed, and a JSON null literal gives null, which ?? replaces; both cases leave an
        // empty breakdown.
        try
        {
            breakdown = JsonSerializer.Deserialize<Dictionary<string, int>>(score.ScoreBreakdownJson) ?? new Dictionary<string, int>();
        }
        catch { }

        return new GetLeadScoreResponse
        {
            Id = score.Id.ToString(),
            LeadId = score.LeadId.ToString(),
            TotalScore = score.TotalScore,
            ScoreBreakdown = breakdown,
            Grade = score.Grade,
            QualificationStatus = score.QualificationStatus,
            LastActivityUtc = score.LastActivityUtc,
            EngagementLevel = score.EngagementLevel,
            NextActionRecommended = score.NextActionRecommended
        };
    }

    /// <summary>
    /// Always persists a score, creating one when none exists, so the method also works for leads
    /// that have never been scored. Example: a stored total of 55 with ScoreChange 10 becomes 65,
    /// which gives grade B and Medium engagement.
    /// </summary>
    public async Task<GetLeadScoreResponse?> UpdateLeadScoreAsync(
        DbObjectId leadId, 
        DbObjectId merchantId, 
        UpdateLeadScoreRequest request)
    {
        var score = await _repository.GetLeadScoreAsync(leadId, merchantId);
        
        if (score == null)
        {
            score = new LeadScore
            {
                LeadId = leadId,
                OwnerMerchantId = merchantId,
                TotalScore = 0
            };
        }

        // The change may be negative and no bound is applied, so a total can drop below zero; that
        // total maps to grade F and Low engagement.
        score.TotalScore += request.ScoreChange;
        score.LastScoreChangeUtc = DateTime.UtcNow;
        score.LastActivityUtc = DateTime.UtcNow;
        // Grade and engagement are derived from the new total before saving, so the stored values
        // always match the saved TotalScore.
        score.Grade = CalculateGrade(score.TotalScore);
        score.EngagementLevel = CalculateEngagementLevel(score.TotalScore);

        await _repository.CreateOrUpdateLeadScoreAsync(score);
        // The response comes from a fresh read rather than the in-memory entity, so it reflects
        // what the repository actually stored, including ids it assigned to a newly created score.
        return await GetLeadScoreAsync(leadId, merchantId);
    }

    /// <summary>
    /// New rules always start active; the other fields are copied from the request without
    /// validation here.
    /// </summary>
    public async Task<LeadScoringRuleResponse> CreateRuleAsync(
        DbObjectId merchantId, 
        CreateLeadScoringRuleRequest request)
    {
        var rule = new LeadScoringRule
        {
            OwnerMerchantId = merchantId,
            Name = request.Name,
            Description = request.Description,
            TriggerEvent = request.TriggerEvent,
            ScoreChange = request.ScoreChange,
            ConditionsJson = request.ConditionsJson,
            Category = request.Category,
            FrequencyLimit = request.FrequencyLimit,
            FrequencyPeriodDays = request.FrequencyPeriodDays,
            Priority = request.Priority,
            IsActive = true
        };

        var created = await _repository.CreateRuleAsync(rule);
        // Maps the entity the repository returns, so the response carries its assigned Id and
        // timestamps.
        return MapRuleToResponse(created);
    }

    /// <summary>
    /// Filtering and paging happen in the repository; Page and PageSize in the result echo the
    /// request, not values reported by the repository.
    /// </summary>
    public async Task<PagedLeadScoringRulesResult> ListRulesAsync(
        DbObjectId merchantId, 
        ListLeadScoringRulesRequest request)
    {
        var (items, totalCount) = await _repository.ListRulesAsync(
            merchantId, 
            request.Category, 
            request.IsActive, 
            request.Page, 
            request.PageSize);

        return new PagedLeadScoringRulesResult
        {
            Items = items.Select(MapRuleToResponse).ToList(),
            TotalCount = totalCount,
            Page = request.Page,
            PageSize = request.PageSize
        };
    }

    /// <summary>
    /// Partial update that returns null when the rule does not exist for this merchant. Only fields
    /// present in the request are changed, so a null or absent field keeps its stored value and
    /// none of them can be cleared to null through this method.
    /// </summary>
    public async Task<LeadScoringRuleResponse?> UpdateRuleAsync(
        DbObjectId id, 
        DbObjectId merchantId, 
        UpdateLeadScoringRuleRequest request)
    {
        var rule = await _repository.GetRuleByIdAsync(id, merchantId);
        if (rule == null)
            return null;

        if (request.Name != null) rule.Name = request.Name;
        if (request.Description != null) rule.Description = request.Description;
        if (request.TriggerEvent != null) rule.TriggerEvent = request.TriggerEvent;
        if (request.ScoreChange.HasValue) rule.ScoreChange = request.ScoreChange.Value;
        if (request.ConditionsJson != null) rule.ConditionsJson = request.ConditionsJson;
        if (request.Category.HasValue) rule.Category = request.Category.Value;
        if (request.IsActive.HasValue) rule.IsActive = request.IsActive.Value;
        // FrequencyLimit and FrequencyPeriodDays are nullable on the entity too, so the nullable
        // value itself is assigned once HasValue confirms it is set.
        if (request.FrequencyLimit.HasValue) rule.FrequencyLimit = request.FrequencyLimit;
        if (request.FrequencyPeriodDays.HasValue) rule.FrequencyPeriodDays = request.FrequencyPeriodDays;
        if (request.Priority.HasValue) rule.Priority = request.Priority.Value;

        var updated = await _repository.UpdateRuleAsync(rule);
        return MapRuleToResponse(updated);
    }

    /// <summary>
    /// Campaigns start Active, so they can accept enrollments at once. A null Steps list is stored
    /// as an empty JSON array so MapCampaignToResponse can always parse it.
    /// </summary>
    public async Task<LeadNurturingCampaignResponse> CreateCampaignAsync(
        DbObjectId merchantId, 
        CreateLeadNurturingCampaignRequest request)
    {
        var campaign = new LeadNurturingCampaign
        {
            OwnerMerchantId = merchantId,
            Name = request.Name,
            Description = request.Description,
            TargetCriteriaJson = request.TargetCriteriaJson,
            MinScoreThreshold = request.MinScoreThreshold,
            MaxScoreThreshold = request.MaxScoreThreshold,
            StepsJson = request.Steps != null ? JsonSerializer.Serialize(request.Steps) : "[]",
            Status = CampaignStatus.Active
        };

        var created = await _repository.CreateCampaignAsync(campaign);
        return MapCampaignToResponse(created);
    }

    public async Task<PagedLeadNurturingCampaignsResult> ListCampaignsAsync(
        DbObjectId merchantId, 
        ListLeadNurturingCampaignsRequest request)
    {
        var (items, totalCount) = await _repository.ListCampaignsAsync(
            merchantId, 
            request.Status, 
            request.Page, 
            request.PageSize);

        return new PagedLeadNurturingCampaignsResult
        {
            Items = items.Select(MapCampaignToResponse).ToList(),
            TotalCount = totalCount,
            Page = request.Page,
            PageSize = request.PageSize
        };
    }

    /// <summary>
    /// Enrollment fails with a message, not an exception, when the campaign is missing for this
    /// merchant or its status is anything other than Active.
    /// </summary>
    public async Task<EnrollLeadResponse> EnrollLeadAsync(
        DbObjectId campaignId, 
        DbObjectId merchantId, 
        EnrollLeadRequest request)
    {
        var campaign = await _repository.GetCampaignByIdAsync(campaignId, merchantId);
        if (campaign == null)
        {
            return new EnrollLeadResponse { Success = false, Message = "Campaign not found" };
        }

        if (campaign.Status != CampaignStatus.Active)
        {
            return new EnrollLeadResponse { Success = false, Message = "Campaign is not active" };
        }

        // The enrolled counter is incremented on the loaded entity and saved back in full.
        campaign.TotalEnrolled++;
        await _repository.UpdateCampaignAsync(campaign);

        // EnrollmentId is a new id created here and is not passed to the repository.
        return new EnrollLeadResponse
        {
            Success = true,
            Message = "Lead enrolled successfully",
            EnrollmentId = DbObjectId.NewId().ToString()
        };
    }

    /// <summary>
    /// Bands use the lower bound inclusively: 80 gives A, 79 gives B, 20 gives D, 19 gives F, and
    /// any negative total also gives F.
    /// </summary>
    private string CalculateGrade(int score)
    {
        return score switch
        {
            >= 80 => "A",
            >= 60 => "B",
            >= 40 => "C",
            >= 20 => "D",
            _ => "F"
        };
    }

    /// <summary>
    /// Uses different cut-offs from the grade: 65 is grade B but Medium engagement, and 70 or more
    /// is High.
    /// </summary>
    private EngagementLevel CalculateEngagementLevel(int score)
    {
        return score switch
        {
            >= 70 => EngagementLevel.High,
            >= 40 => EngagementLevel.Medium,
            _ => EngagementLevel.Low
        };
    }

    /// <summary>
    /// Field-for-field copy, with the id converted to a string.
    /// </summary>
    private LeadScoringRuleResponse MapRuleToResponse(LeadScoringRule rule)
    {
        return new LeadScoringRuleResponse
        {
            Id = rule.Id.ToString(),
            Name = rule.Name,
            Description = rule.Description,
            TriggerEvent = rule.TriggerEvent,
            ScoreChange = rule.ScoreChange,
            ConditionsJson = rule.ConditionsJson,
            Category = rule.Category,
            IsActive = rule.IsActive,
            FrequencyLimit = rule.FrequencyLimit,
            FrequencyPeriodDays = rule.FrequencyPeriodDays,
            Priority = rule.Priority,
            CreatedOnUtc = rule.CreatedOnUtc,
            UpdatedOnUtc = rule.UpdatedOnUtc
        };
    }

    /// <summary>
    /// Malformed StepsJson falls back to an empty step list instead of failing the whole response.
    /// </summary>
    private LeadNurturingCampaignResponse MapCampaignToResponse(LeadNurturingCampaign campaign)
    {
        var steps = new List<NurturingStep>();
        try
        {
            steps = JsonSerializer.Deserialize<List<NurturingStep>>(campaign.StepsJson) ?? new List<NurturingStep>();
        }
        catch { }

        return new LeadNurturingCampaignResponse
        {
            Id = campaign.Id.ToString(),
            Name = campaign.Name,
            Description = campaign.Description,
            TargetCriteriaJson = campaign.TargetCriteriaJson,
            MinScoreThreshold = campaign.MinScoreThreshold,
            MaxScoreThreshold = campaign.MaxScoreThreshold,
            Steps = steps,
            Status = campaign.Status,
            StartDateUtc = campaign.StartDateUtc,
            EndDateUtc = campaign.EndDateUtc,
            TotalEnrolled = campaign.TotalEnrolled,
            TotalCompleted = campaign.TotalCompleted,
            CreatedOnUtc = campaign.CreatedOnUtc,
            UpdatedOnUtc = campaign.UpdatedOnUtc
        };
    }
}
