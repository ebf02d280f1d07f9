/*
 * Pairs a string FromId with a numeric ToId within one tenant.
 */
namespace Storage.Server.Dal.Files.Entities
{
    public sealed class ExportedUser
    {
        public string FromId { get; set; }
        public long ToId { get; set; }
        public int TenantId { get; set; }
    }
}
