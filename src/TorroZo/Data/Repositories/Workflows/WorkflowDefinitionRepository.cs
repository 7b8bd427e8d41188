/*
 * Reads a merchant's workflow definitions through DbCentre queries, each filtered by
 * OwnerMerchantId. One query gives the active definitions matching an entity type, trigger type
 * and event, oldest created first; the other fetches a single definition by id.
 */
using TorroZo.Common.Workflows;

namespace TorroZo.Data.Repositories.Workflows;

/// <summary>
/// A merchant's workflow definitions
/// </summary>
public class WorkflowDefinitionRepository
{
    private readonly DbCentre _dbCentre;

    public WorkflowDefinitionRepository(DbCentre dbCentre)
    {
        _dbCentre = dbCentre;
    }

    /// <summary>The merchant's active definitions for the entity type whose trigger type and event both match</summary>
    public Task<List<WorkflowDefinition>> GetActiveWorkflowsForTriggerAsync(DbObjectId merchantId, WorkflowEntityType entityType,
        WorkflowTriggerType triggerType, string triggerEvent) =>
        _dbCentre.GetQuery<WorkflowDefinition>()
            .Where(d => d.OwnerMerchantId == merchantId && d.IsActive && d.EntityType == entityType
                        && d.TriggerType == triggerType && d.TriggerEvent == triggerEvent)
            .OrderBy(d => d.CreatedOnUtc).ToListAsync();

    /// <summary>
    /// Both id and merchant must match, so an id owned by another merchant gives the same result as
    /// a missing one.
    /// </summary>
    public Task<WorkflowDefinition?> GetByIdAsync(DbObjectId id, DbObjectId merchantId) =>
        _dbCentre.GetQuery<WorkflowDefinition>().Where(d => d.Id == id && d.OwnerMerchantId == merchantId).FirstOrDefaultAsync();
}
