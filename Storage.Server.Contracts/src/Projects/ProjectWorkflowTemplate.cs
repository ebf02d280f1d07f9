namespace Storage.Server.Contracts.Projects;

/// <summary>
/// A project workflow template, as IProjectWorkflowRepository.GetByType lists them by type. No caller
/// reads or sets a member of it, so none is declared here.
/// </summary>
public sealed class ProjectWorkflowTemplate
{
}
