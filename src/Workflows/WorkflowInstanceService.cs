/*
 * Serves read-only views of a merchant's workflow instances, all fetched through the instance
 * repository with the merchant id passed on every call; the history also reads its definition's
 * name. Most lookups take the repository's list and then filter, limit or order it in memory, so
 * the status, entity type and limit arguments of those methods never reach the query. SearchAsync
 * is the one paged path: it maps caller search parameters to a repository query and wraps the page
 * with its total count. Statistics, history and failure lists are all derived from whole instance
 * records, including their transition and action logs.
 */
using Microsoft.Extensions.Logging;
using TorroZo.Common.Workflows;
using TorroZo.Data.Repositories.Workflows;

namespace TorroZo.Services.Workflows;

/// <summary>
/// Service for querying workflow instances and their execution history
/// Provides read-only access for monitoring and analytics
/// </summary>
public class WorkflowInstanceService : IOEliteService
{
    /// <summary>
    /// Source of every instance; every public method goes through it and passes the caller's merchant
    /// id along.
    /// </summary>
    private readonly WorkflowInstanceRepository _instanceRepository;
    private readonly WorkflowDefinitionRepository _definitionRepository;

    public WorkflowInstanceService(
        ILogger<WorkflowInstanceService> logger,
        WorkflowInstanceRepository repository,
        WorkflowDefinitionRepository definitionRepository)
    {
        _instanceRepository = repository;
        _definitionRepository = definitionRepository;
    }

    /// <summary>
    /// Get workflow instance by ID
    /// </summary>
    public async Task<WorkflowInstance?> GetByIdAsync(DbObjectId instanceId, DbObjectId merchantId)
    {
        return await _instanceRepository.GetByIdAsync(instanceId, merchantId);
    }

    /// <summary>
    /// Get all workflow instances for a specific entity
    /// Useful for viewing workflow history for an order, task, etc.
    /// </summary>
    public async Task<List<WorkflowInstance>> GetByEntityAsync(
        WorkflowEntityType entityType,
        DbObjectId entityId,
        DbObjectId merchantId)
    {
        return await _instanceRepository.GetByEntityAsync(entityType, entityId, merchantId);
    }

    /// <summary>
    /// Get all workflow instances using a specific workflow definition
    /// </summary>
    public async Task<List<WorkflowInstance>> GetByDefinitionAsync(
        DbObjectId workflowDefinitionId,
        DbObjectId merchantId,
        WorkflowInstanceStatus? status = null)
    {
        // Fetches every instance of the definition, then the optional status filter runs in
        // memory; with no status the full list comes back unchanged.
        var instances = await _instanceRepository.GetByDefinitionAsync(workflowDefinitionId, merchantId);

        if (status.HasValue)
        {
            instances = instances.Where(i => i.Status == status.Value).ToList();
        }

        return instances;
    }

    /// <summary>
    /// Get all active workflow instances for a merchant
    /// Active = Status is Active (not Paused, Completed, Failed, or Cancelled)
    /// </summary>
    public async Task<List<WorkflowInstance>> GetActiveInstancesAsync(
        DbObjectId merchantId,
        WorkflowEntityType? entityType = null,
        int? limit = null)
    {
        // Only Active instances are requested, so Paused, Completed, Failed and Cancelled
        // instances never appear in this result.
        var instances = await _instanceRepository
            .GetByStatusAsync(merchantId, WorkflowInstanceStatus.Active);

        if (entityType.HasValue)
        {
            instances = instances.Where(i => i.EntityType == entityType.Value).ToList();
        }

        // The limit applies after the entity type filter and keeps the repository's order, so a
        // limit of 5 over 12 matching instances returns the first 5; Take with zero or a negative
        // value yields an empty list.
        if (limit.HasValue)
        {
            instances = instances.Take(limit.Value).ToList();
        }

        return instances;
    }

    /// <summary>
    /// Get workflow instance count statistics
    /// </summary>
    public async Task<WorkflowInstanceStats> GetStatsAsync(
        DbObjectId merchantId,
        WorkflowEntityType? entityType = null,
        DbObjectId? workflowDefinitionId = null)
    {
        // No status or paging is set on this query, and all the status counts below are taken in
        // memory from the one returned list.
        var query = new WorkflowInstanceQuery
        {
            MerchantId = merchantId,
            EntityType = entityType,
            WorkflowDefinitionId = workflowDefinitionId
        };

        var instances = await _instanceRepository.SearchAsync(query);

        return new WorkflowInstanceStats
        {
            TotalInstances = instances.Count,
            ActiveInstances = instances.Count(i => i.Status == WorkflowInstanceStatus.Active),
            PausedInstances = instances.Count(i => i.Status == WorkflowInstanceStatus.Paused),
            CompletedInstances = instances.Count(i => i.Status == WorkflowInstanceStatus.Completed),
            FailedInstances = instances.Count(i => i.Status == WorkflowInstanceStatus.Failed),
            CancelledInstances = instances.Count(i => i.Status == WorkflowInstanceStatus.Cancelled),
            AverageCompletionTimeMinutes = CalculateAverageCompletionTime(instances)
        };
    }

    /// <summary>
    /// Search workflow instances with pagination and filters
    /// </summary>
    public async Task<WorkflowInstanceSearchResult> SearchAsync(
        WorkflowInstanceSearchParams searchParams,
        DbObjectId merchantId)
    {
        // Callers use 1-based pages while the repository takes a 0-based PageIndex, so Page 1
        // becomes index 0 and Page 3 becomes index 2.
        var query = new WorkflowInstanceQuery
        {
            MerchantId = merchantId,
            EntityType = searchParams.EntityType,
            EntityId = searchParams.EntityId,
            WorkflowDefinitionId = searchParams.WorkflowDefinitionId,
            Status = searchParams.Status,
            CurrentStateId = searchParams.CurrentStateId,
            StartedOnUtcFrom = searchParams.StartedFrom,
            StartedOnUtcTo = searchParams.StartedTo,
            PageIndex = searchParams.Page - 1,
            PageSize = searchParams.PageSize,
            Sort = BuildSortString(searchParams.SortBy, searchParams.SortOrder),
            ExpectTotalCount = true
        };

        var result = await _instanceRepository.SearchAsync(query);

        // TotalCount is read from the result's TotalRecordsCount, which this query requests
        // through ExpectTotalCount, and Page is echoed back in its 1-based form.
        return new WorkflowInstanceSearchResult
        {
            Items = result,
            TotalCount = result.TotalRecordsCount,
            Page = searchParams.Page,
            PageSize = searchParams.PageSize
        };
    }

    /// <summary>
    /// Get execution history (transitions + actions) for a workflow instance
    /// </summary>
    public async Task<WorkflowInstanceHistory?> GetHistoryAsync(
        DbObjectId instanceId,
        DbObjectId merchantId)
    {
        // A missing instance raises InvalidOperationException, so this method never returns null.
        var instance = await _instanceRepository.GetByIdAsync(instanceId, merchantId);

        if (instance == null)
            throw new InvalidOperationException($"Workflow instance {instanceId} not found");

        // Both logs are sorted oldest first by their own timestamps, so the history reads in
        // execution order whatever order the instance stored them in.
        return new WorkflowInstanceHistory
        {
            InstanceId = instance.Id,
            WorkflowDefinitionName = (await _definitionRepository.GetByIdAsync(instance.WorkflowDefinitionId, merchantId))?.Name ?? "",
            EntityType = instance.EntityType,
            EntityId = instance.EntityId,
            CurrentState = instance.CurrentStateName,
            Status = instance.Status,
            StartedOnUtc = instance.StartedOnUtc,
            CompletedOnUtc = instance.CompletedOnUtc,
            Transitions = instance.TransitionHistory
                .OrderBy(t => t.TransitionedOnUtc)
                .ToList(),
            Actions = instance.ActionHistory
                .OrderBy(a => a.ExecutedOnUtc)
                .ToList()
        };
    }

    /// <summary>
    /// Get failed action executions for troubleshooting
    /// </summary>
    public async Task<List<WorkflowActionLog>> GetFailedActionsAsync(
        DbObjectId instanceId,
        DbObjectId merchantId)
    {
        var instance = await _instanceRepository.GetByIdAsync(instanceId, merchantId);

        if (instance == null)
            throw new InvalidOperationException($"Workflow instance {instanceId} not found");

        // Keeps only actions whose status is Failed, newest first.
        return instance.ActionHistory
            .Where(a => a.Status == WorkflowActionStatus.Failed)
            .OrderByDescending(a => a.ExecutedOnUtc)
            .ToList();
    }

    /// <summary>
    /// Get instances with failed actions (for monitoring/alerting)
    /// </summary>
    public async Task<List<WorkflowInstance>> GetInstancesWithFailedActionsAsync(
        DbObjectId merchantId,
        int? limit = null)
    {
        // Only Active instances are scanned, so failures on instances that have already finished,
        // failed or been cancelled are not reported here.
        var instances = await _instanceRepository
            .GetByStatusAsync(merchantId, WorkflowInstanceStatus.Active);

        // Instances without a failed action are dropped first, which keeps ActionHistory non-empty
        // for Max; ordering uses the latest action of any status, so an instance whose last step
        // succeeded after an earlier failure sorts by that later time.
        var instancesWithFailures = instances
            .Where(i => i.ActionHistory.Any(a => a.Status == WorkflowActionStatus.Failed))
            .OrderByDescending(i => i.ActionHistory.Max(a => a.ExecutedOnUtc))
            .ToList();

        if (limit.HasValue)
        {
            instancesWithFailures = instancesWithFailures.Take(limit.Value).ToList();
        }

        return instancesWithFailures;
    }

    // ============================================================================
    // PRIVATE HELPER METHODS
    // ============================================================================

    private double? CalculateAverageCompletionTime(List<WorkflowInstance> instances)
    {
        // Averages minutes from start to completion over Completed instances that have a
        // completion time; runs of 10 and 30 minutes sum to 40, and 40 divided by 2 gives 20.
        // Returns null when none qualify, which also avoids dividing by zero.
        var completedInstances = instances
            .Where(i => i.Status == WorkflowInstanceStatus.Completed && i.CompletedOnUtc.HasValue)
            .ToList();

        if (!completedInstances.Any())
            return null;

        var totalMinutes = completedInstances
            .Select(i => (i.CompletedOnUtc!.Value - i.StartedOnUtc).TotalMinutes)
            .Sum();

        return totalMinutes / completedInstances.Count;
    }

    /// <summary>
    /// An empty or null sortBy gives started_on_utc desc; otherwise the field is lowercased, and
    /// the order is asc only for a case-insensitive asc, with anything else, null included,
    /// becoming desc. Status with ASC gives status asc, and Status with null gives status desc.
    /// </summary>
    private static string BuildSortString(string? sortBy, string? sortOrder)
    {
        if (string.IsNullOrEmpty(sortBy))
            return "started_on_utc desc";

        var order = sortOrder?.ToLower() == "asc" ? "asc" : "desc";
        return $"{sortBy.ToLower()} {order}";
    }
}

/// <summary>
/// Search parameters for workflow instances
/// </summary>
public class WorkflowInstanceSearchParams
{
    public WorkflowEntityType? EntityType { get; set; }
    public DbObjectId? EntityId { get; set; }
    public DbObjectId? WorkflowDefinitionId { get; set; }
    public WorkflowInstanceStatus? Status { get; set; }
    public string? CurrentStateId { get; set; }
    /// <summary>
    /// StartedFrom and StartedTo become the query's StartedOnUtcFrom and StartedOnUtcTo bounds.
    /// </summary>
    public DateTime? StartedFrom { get; set; }
    public DateTime? StartedTo { get; set; }
    /// <summary>
    /// Both are passed through BuildSortString, which lowercases SortBy and uses it as given.
    /// </summary>
    public string? SortBy { get; set; }
    public string? SortOrder { get; set; }
    /// <summary>
    /// 1-based page number, converted to a 0-based index in SearchAsync; the defaults ask for the
    /// first page of 20.
    /// </summary>
    public int Page { get; set; } = 1;
    public int PageSize { get; set; } = 20;
}

/// <summary>
/// Search result for workflow instances
/// </summary>
public class WorkflowInstanceSearchResult
{
    public List<WorkflowInstance> Items { get; set; } = new();
    public int TotalCount { get; set; }
    public int Page { get; set; }
    public int PageSize { get; set; }
    /// <summary>
    /// Rounds up so a partial last page counts: 45 results at 20 per page give 2.25, which becomes
    /// 3 pages. A PageSize of 0 or less is unpaged, so any results make one page.
    /// </summary>
    public int TotalPages => PageSize > 0 ? (int)Math.Ceiling((double)TotalCount / PageSize) : Math.Min(TotalCount, 1);
}

/// <summary>
/// Statistics for workflow instances
/// </summary>
public class WorkflowInstanceStats
{
    public int TotalInstances { get; set; }
    public int ActiveInstances { get; set; }
    public int PausedInstances { get; set; }
    public int CompletedInstances { get; set; }
    public int FailedInstances { get; set; }
    public int CancelledInstances { get; set; }
    /// <summary>
    /// Null, not zero, when no completed instance with a completion time was found.
    /// </summary>
    public double? AverageCompletionTimeMinutes { get; set; }
}

/// <summary>
/// Complete execution history of a workflow instance
/// </summary>
public class WorkflowInstanceHistory
{
    public DbObjectId InstanceId { get; set; }
    public string WorkflowDefinitionName { get; set; } = string.Empty;
    public WorkflowEntityType EntityType { get; set; }
    public DbObjectId EntityId { get; set; }
    public string CurrentState { get; set; } = string.Empty;
    public WorkflowInstanceStatus Status { get; set; }
    public DateTime StartedOnUtc { get; set; }
    public DateTime? CompletedOnUtc { get; set; }
    public List<WorkflowTransitionLog> Transitions { get; set; } = new();
    public List<WorkflowActionLog> Actions { get; set; } = new();
}
