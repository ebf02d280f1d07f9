/*
 * Gives a user's position text, with an optional parent user and that parent's name, and an
 * optional customer.
 */
namespace Storage.Server.Dal.Users;

public sealed class UserPositionItem
{
	public long Id { get; set; }

	public long UserId { get; set; }

	public string Position { get; set; }

	public long? ParentUserId { get; set; }

	public string ParentUserIdName { get; set; }

	public int? CustomerId { get; set; }
}
