/*
 * Pairs a user id with a role id, tying that user to that role.
 */
namespace Storage.Server.Dal.Auth
{
    public sealed class RoleUserRelation
    {
        public long UserId { get; set; }

        public long RoleId { get; set; }
    }
}
