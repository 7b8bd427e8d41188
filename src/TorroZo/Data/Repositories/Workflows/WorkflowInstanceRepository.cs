using TorroZo.Common.Workflows;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Repositories.Workflows;

/// <summary>
/// Runs of workflow definitions, their transition and action logs held inside each; lists are newest started first
/// </summary>
public class WorkflowInstanceRepository
{
    private readonly DbCentre _dbCentre;

    public WorkflowInstanceRepository(DbCentre dbCentre)
    {
        _dbCentre = dbCentre;
    }

    /// <summary>Stores a new instance and gives it its Id before returning, so callers can publish it at once</summary>
    public async Task InsertAsync(WorkflowInstance instance)
    {
        if (instance.Id.IsEmpty)
            instance.Id = DbObjectId.NewId();
        if (instance.CreatedOnUtc == default)
            instance.CreatedOnUtc = DateTime.UtcNow;
        await _dbCentre.GetQuery<WorkflowInstance>().InsertOneAsync(instance);
    }

    /// <summary>Writes the whole instance over the stored one of its merchant</summary>
    public Task UpdateAsync(WorkflowInstance instance) =>
        _dbCentre.GetQuery<WorkflowInstance>().Where(i => i.Id == instance.Id && i.OwnerMerchantId == instance.OwnerMerchantId)
            .UpdateOneAsync(instance);

    public Task<WorkflowInstance?> GetByIdAsync(DbObjectId id, DbObjectId merchantId) =>
        _dbCentre.GetQuery<WorkflowInstance>().Where(i => i.Id == id && i.OwnerMerchantId == merchantId).FirstOrDefaultAsync();

    public Task<List<WorkflowInstance>> GetByEntityAsync(WorkflowEntityType entityType, DbObjectId entityId, DbObjectId merchantId) =>
        _dbCentre.GetQuery<WorkflowInstance>()
            .Where(i => i.OwnerMerchantId == merchantId && i.EntityType == entityType && i.EntityId == entityId)
            .OrderByDescending(i => i.StartedOnUtc).ToListAsync();

    public Task<List<WorkflowInstance>> GetByDefinitionAsync(DbObjectId definitionId, DbObjectId merchantId) =>
        _dbCentre.GetQuery<WorkflowInstance>()
            .Where(i => i.OwnerMerchantId == merchantId && i.WorkflowDefinitionId == definitionId)
            .OrderByDescending(i => i.StartedOnUtc).ToListAsync();

    public Task<List<WorkflowInstance>> GetByStatusAsync(DbObjectId merchantId, WorkflowInstanceStatus status) =>
        _dbCentre.GetQuery<WorkflowInstance>()
            .Where(i => i.OwnerMerchantId == merchantId && i.Status == status)
            .OrderByDescending(i => i.StartedOnUtc).ToListAsync();

    /// <summary>
    /// The merchant's instances filtered by entity type and id, definition, status, current state and start dates (both
    /// inclusive); sorted by Sort; PageIndex counts from 0 (a negative one is 0) and PageSize &lt;= 0 means no paging.
    /// With ExpectTotalCount, TotalRecordsCount counts every match
    /// </summary>
    public async Task<WorkflowInstanceCollection> SearchAsync(WorkflowInstanceQuery query)
    {
        MongoQuery<WorkflowInstance> Filtered()
        {
            var q = _dbCentre.GetQuery<WorkflowInstance>().Where(i => i.OwnerMerchantId == query.MerchantId);
            if (query.EntityType is { } entityType)
                q.Where(i => i.EntityType == entityType);
            if (query.EntityId is { IsEmpty: false } entityId)
                q.Where(i => i.EntityId == entityId);
            if (query.WorkflowDefinitionId is { IsEmpty: false } definitionId)
                q.Where(i => i.WorkflowDefinitionId == definitionId);
            if (query.Status is { } status)
                q.Where(i => i.Status == status);
            if (!string.IsNullOrEmpty(query.CurrentStateId))
                q.Where(i => i.CurrentStateId == query.CurrentStateId);
            if (query.StartedOnUtcFrom is { } from)
                q.Where(i => i.StartedOnUtc >= from);
            if (query.StartedOnUtcTo is { } to)
                q.Where(i => i.StartedOnUtc <= to);
            return q;
        }

        var dbQuery = Filtered();
        dbQuery.OrderBy(query.Sort);
        if (query.PageSize > 0)
            dbQuery.Skip(Math.Max(0, query.PageIndex) * query.PageSize).Take(query.PageSize);
        var instances = new WorkflowInstanceCollection();
        instances.AddRange(await dbQuery.ToListAsync());
        if (query.ExpectTotalCount)
            instances.TotalRecordsCount = (int)await Filtered().CountAsync();
        return instances;
    }
}
