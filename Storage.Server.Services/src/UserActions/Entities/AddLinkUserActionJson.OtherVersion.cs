/*
 * Carries a link, an optional context link, its LinkDataModel and a name, with no validation or
 * logic.
 */
using Storage.Server.Contracts.Entities;

namespace Storage.Server.Services.UserActions.Entities;

public sealed class AddLinkUserActionJson : UserActionJsonBase
{
	public LinkItem Link { get; set; }
	public LinkItem ContextLink { get; set; }
	public LinkDataModel LinkDataModel { get; set; }
	public string Name { get; set; }
}
