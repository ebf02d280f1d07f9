/*
 * Holds one ProjectFlexibleTableLink; ChangeProjectFlexibleTableLinkUserActionJson extends it with
 * OldLink.
 */
using Storage.Server.Contracts.Projects;

namespace Storage.Server.Services.UserActions.Entities;

public class ProjectFlexibleTableLinkUserActionJson : UserActionJsonBase
{
	public ProjectFlexibleTableLink Link { get; set; }
}
