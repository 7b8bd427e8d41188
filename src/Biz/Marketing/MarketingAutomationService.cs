/*
 * Creates, lists, reads, updates, deletes and triggers marketing automations for a merchant,
 * always passing the merchant id to the repository together with the automation id. New
 * automations start as Draft, and a trigger only takes effect on an automation whose status is
 * Active, so the status must be changed through UpdateAutomationAsync before triggering does
 * anything. A trigger records a successful run in counters, timestamps and a small result JSON on
 * the entity and saves it. Responses are built by two mappers: a summary for lists and a full
 * detail view for single automations.
 */
#nullable enable
using TorroZo.Common.Biz.Marketing;
using TorroZo.Common.Global;
using TorroZo.Data.Core;
using TorroZo.Data.Repositories.Biz.Marketing;
using TorroZo.Restme;
using TorroZo.Restme.Core;
using TorroZo.Restme.Core.Entities;
using TorroZo.Restme.Core.Enums;
using TorroZo.Restme.Filters;
using TorroZo.Restme.Responses;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace TorroZo.Services.Biz.Marketing;

public class MarketingAutomationService : IOEliteService
{
    /// <summary>
    /// The only collaborator kept by the service; every method goes through it.
    /// </summary>
    private readonly MarketingAutomationRepository _repository;

    public MarketingAutomationService(OeCore oeCore, MarketingAutomationRepository repository)
    {
        _repository = repository;
    }

    /// <summary>
    /// Status is forced to Draft whatever the request holds. The userId goes only to the
    /// repository, and a null result from CreateAsync becomes a null response.
    /// </summary>
    public async Task<MarketingAutomationDetailResponse?> CreateAutomationAsync(
        DbObjectId merchantId, 
        CreateMarketingAutomationRequest request, 
        DbObjectId userId)
    {
        var automation = new MarketingAutomation
        {
            OwnerMerchantId = merchantId,
            Name = request.Name,
            Description = request.Description,
            AutomationType = request.AutomationType,
            Status = AutomationStatus.Draft,
            TriggerConfigJson = request.TriggerConfigJson,
            ConditionsJson = request.ConditionsJson,
            ActionsJson = request.ActionsJson,
            TargetSegmentId = request.TargetSegmentId,
            IsRecurring = request.IsRecurring,
            RecurrenceScheduleJson = request.RecurrenceScheduleJson,
            StartDateUtc = request.StartDateUtc,
            EndDateUtc = request.EndDateUtc,
            Priority = request.Priority,
            Tags = request.Tags
        };

        var created = await _repository.CreateAsync(automation, userId);
        return created == null ? null : MapToDetailResponse(created);
    }

    /// <summary>
    /// Makes two repository calls with the same filters, one for the page of items and one for the
    /// total, so both reflect the same status, type and tag filters. The count is cast to int for
    /// the result.
    /// </summary>
    public async Task<PagedMarketingAutomationResult> GetAutomationsAsync(
        DbObjectId merchantId,
        int page,
        int pageSize,
        AutomationStatus? status = null,
        AutomationType? automationType = null,
        string[]? tags = null)
    {
        var items = await _repository.GetPagedAsync(merchantId, page, pageSize, status, automationType, tags);
        var totalCount = await _repository.GetCountAsync(merchantId, status, automationType, tags);

        return new PagedMarketingAutomationResult
        {
            Items = items.Select(MapToSummary).ToList(),
            TotalCount = (int)totalCount,
            Page = page,
            PageSize = pageSize
        };
    }

    public async Task<MarketingAutomationDetailResponse?> GetAutomationAsync(
        DbObjectId automationId,
        DbObjectId merchantId)
    {
        var automation = await _repository.GetByIdAsync(automationId, merchantId);
        return automation == null ? null : MapToDetailResponse(automation);
    }

    /// <summary>
    /// Partial update that returns null when the automation is missing for this merchant or when
    /// the repository's update returns null.
    /// </summary>
    public async Task<MarketingAutomationDetailResponse?> UpdateAutomationAsync(
        DbObjectId automationId,
        DbObjectId merchantId,
        UpdateMarketingAutomationRequest request)
    {
        var automation = await _repository.GetByIdAsync(automationId, merchantId);
        if (automation == null)
            return null;

        // Name is replaced only when non-empty, so an empty string keeps the old name. Other
        // string fields are replaced whenever they are non-null, so an empty string does overwrite
        // them.
        if (!string.IsNullOrEmpty(request.Name))
            automation.Name = request.Name;
        
        if (request.Description != null)
            automation.Description = request.Description;
        
        // Status can be set to any value here, including Active, which is the only status
        // TriggerAutomationAsync accepts.
        if (request.Status.HasValue)
            automation.Status = request.Status.Value;
        
        if (request.TriggerConfigJson != null)
            automation.TriggerConfigJson = request.TriggerConfigJson;
        
        if (request.ConditionsJson != null)
            automation.ConditionsJson = request.ConditionsJson;
        
        if (request.ActionsJson != null)
            automation.ActionsJson = request.ActionsJson;
        
        if (request.TargetSegmentId.HasValue)
            automation.TargetSegmentId = request.TargetSegmentId.Value;
        
        if (request.IsRecurring.HasValue)
            automation.IsRecurring = request.IsRecurring.Value;
        
        if (request.RecurrenceScheduleJson != null)
            automation.RecurrenceScheduleJson = request.RecurrenceScheduleJson;
        
        if (request.StartDateUtc.HasValue)
            automation.StartDateUtc = request.StartDateUtc.Value;
        
        if (request.EndDateUtc.HasValue)
            automation.EndDateUtc = request.EndDateUtc.Value;
        
        if (request.Priority.HasValue)
            automation.Priority = request.Priority.Value;
        
        if (request.Tags != null)
            automation.Tags = request.Tags;

        var updated = await _repository.UpdateAsync(automation);
        return updated == null ? null : MapToDetailResponse(updated);
    }

    public async Task<bool> DeleteAutomationAsync(DbObjectId automationId, DbObjectId merchantId)
    {
        return await _repository.DeleteAsync(automationId, merchantId);
    }

    /// <summary>
    /// Returns null both when the automation is missing and when its status is not Active, so a
    /// caller cannot tell the two cases apart from the result alone.
    /// </summary>
    public async Task<MarketingAutomationDetailResponse?> TriggerAutomationAsync(
        DbObjectId automationId,
        DbObjectId merchantId,
        TriggerAutomationRequest request)
    {
        var automation = await _repository.GetByIdAsync(automationId, merchantId);
        if (automation == null)
            return null;

        if (automation.Status != AutomationStatus.Active)
            return null;

        automation.ExecutionCount++;
        automation.LastExecutedUtc = DateTime.UtcNow;

        // For a recurring automation with a schedule, the next execution time is cleared rather
        // than computed.
        if (automation.IsRecurring && !string.IsNullOrEmpty(automation.RecurrenceScheduleJson))
        {
            automation.NextExecutionUtc = null;
        }

        // Record success
        automation.SuccessCount++;
        // The doubled braces produce literal JSON braces in the interpolated string, and the O
        // format writes the UTC time in round-trip ISO 8601 form.
        automation.LastExecutionResultJson = $"{{\"executedAtUtc\":\"{DateTime.UtcNow:O}\",\"status\":\"success\"}}";

        var updated = await _repository.UpdateAsync(automation);
        return updated == null ? null : MapToDetailResponse(updated);
    }

    /// <summary>
    /// Returns null for a missing automation. Logs is an empty list, TotalExecutions comes from the
    /// stored ExecutionCount, and page and pageSize are only echoed back.
    /// </summary>
    public async Task<AutomationLogsResponse?> GetAutomationLogsAsync(
        DbObjectId automationId,
        DbObjectId merchantId,
        int page = 1,
        int pageSize = 50)
    {
        var automation = await _repository.GetByIdAsync(automationId, merchantId);
        if (automation == null)
            return null;

        return new AutomationLogsResponse
        {
            AutomationId = automation.Id.ToString(),
            AutomationName = automation.Name,
            Logs = new List<AutomationExecutionLogEntry>(),
            TotalExecutions = automation.ExecutionCount,
            Page = page,
            PageSize = pageSize
        };
    }

    /// <summary>
    /// List view that leaves out the trigger, condition, action and schedule JSON as well as the
    /// owner and segment ids.
    /// </summary>
    private MarketingAutomationSummary MapToSummary(MarketingAutomation automation)
    {
        return new MarketingAutomationSummary
        {
            Id = automation.Id.ToString(),
            Name = automation.Name,
            Description = automation.Description,
            AutomationType = automation.AutomationType,
            Status = automation.Status,
            IsRecurring = automation.IsRecurring,
            LastExecutedUtc = automation.LastExecutedUtc,
            NextExecutionUtc = automation.NextExecutionUtc,
            ExecutionCount = automation.ExecutionCount,
            SuccessCount = automation.SuccessCount,
            FailureCount = automation.FailureCount,
            Tags = automation.Tags,
            CreatedOnUtc = automation.CreatedOnUtc,
            UpdatedOnUtc = automation.UpdatedOnUtc
        };
    }

    /// <summary>
    /// TargetSegmentId maps to null when no segment is set, through the null-conditional ToString.
    /// </summary>
    private MarketingAutomationDetailResponse MapToDetailResponse(MarketingAutomation automation)
    {
        return new MarketingAutomationDetailResponse
        {
            Id = automation.Id.ToString(),
            OwnerMerchantId = automation.OwnerMerchantId.ToString(),
            Name = automation.Name,
            Description = automation.Description,
            AutomationType = automation.AutomationType,
            Status = automation.Status,
            TriggerConfigJson = automation.TriggerConfigJson,
            ConditionsJson = automation.ConditionsJson,
            ActionsJson = automation.ActionsJson,
            TargetSegmentId = automation.TargetSegmentId?.ToString(),
            IsRecurring = automation.IsRecurring,
            RecurrenceScheduleJson = automation.RecurrenceScheduleJson,
            StartDateUtc = automation.StartDateUtc,
            EndDateUtc = automation.EndDateUtc,
            LastExecutedUtc = automation.LastExecutedUtc,
            NextExecutionUtc = automation.NextExecutionUtc,
            ExecutionCount = automation.ExecutionCount,
            SuccessCount = automation.SuccessCount,
            FailureCount = automation.FailureCount,
            LastExecutionResultJson = automation.LastExecutionResultJson,
            Priority = automation.Priority,
            Tags = automation.Tags,
            CreatedOnUtc = automation.CreatedOnUtc,
            UpdatedOnUtc = automation.UpdatedOnUtc
        };
    }
}
