/*
 * Extends the inherited Link with OldLink, so the previous link and the current link travel
 * together.
 */
using Storage.Server.Contracts.Projects;

namespace Storage.Server.Services.UserActions.Entities;

public sealed class ChangeProjectFlexibleTableLinkUserActionJson : ProjectFlexibleTableLinkUserActionJson
{
	public ProjectFlexibleTableLink OldLink { get; set; }
}
