/*
 * Holds the description text of one action for one culture.
 */
namespace Storage.Server.Dal.UserActions.Entities;

public sealed class UserActionDescription
{
	public long ActionId { get; set; }

	public string Culture { get; set; }

	public string Description { get; set; }
}
