namespace Storage.Server.Contracts.Projects;

/// <summary>
/// A project task workflow, as IProjectWorkflowRepository.Save takes and returns it. No caller reads
/// or sets a member of it, so none is declared here.
/// </summary>
public sealed class ProjectTaskWorkflow
{
}
