/*
 * Saves a task workflow, returning an item, and lists templates by int type.
 */
using System.Collections.Generic;
using Storage.Server.Contracts.Projects;

namespace Storage.Server.Dal.Projects;

public interface IProjectWorkflowRepository
{
    ProjectTaskWorkflow Save(ProjectTaskWorkflow item);
    List<ProjectWorkflowTemplate> GetByType(int type);
}
