/*
 * Summarizes a role: id, name, creation and change dates, and its user count.
 */
namespace Storage.Server.Dal.Auth.Entities
{
    public sealed class RoleInfo
    {
        public long Id { get; set; }

        public string? Name { get; set; }

        public DateTime DateOfCreate { get; set; }

        public DateTime? ChangeDate { get; set; }

        public int UserCount { get; set; }
    }
}
