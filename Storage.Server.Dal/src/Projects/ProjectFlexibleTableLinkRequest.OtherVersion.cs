/*
 * Filter for project–table links by link, table and project ids, with an optional status and a
 * list of project states.
 */
namespace Storage.Server.Dal.Projects;

public sealed class ProjectFlexibleTableLinkRequest
{
	public List<long> Ids { get; set; }

	public List<long> TableIds { get; set; }

	public List<long> ProjectIds { get; set; }

	public int? Status { get; set; }

	public List<Contracts.Projects.ProjectState> States { get; set; }
}
