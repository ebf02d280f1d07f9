/*
 * Links one user to one role by their ids.
 */
namespace Storage.Server.Dal.Auth.Entities
{
    public sealed class RoleUserRelation
    {
        public long UserId { get; set; }

        public long RoleId { get; set; }
    }
}
