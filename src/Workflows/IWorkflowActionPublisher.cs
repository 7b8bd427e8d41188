/*
 * Declares one operation, publishing a workflow action for a given workflow instance.
 */
using TorroZo.Common.Workflows;

namespace TorroZo.Services.Workflows;

public interface IWorkflowActionPublisher
{
    Task PublishActionAsync(WorkflowInstance instance, WorkflowActionDefinition action);
}
