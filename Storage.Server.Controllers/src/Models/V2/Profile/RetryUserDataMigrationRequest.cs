/*
 * Request naming, by TaskId, the migration task to retry.
 */
namespace Storage.Server.Controllers.Models.V2.Profile
{
    public sealed class RetryUserDataMigrationRequest
    {
        public long TaskId { get; set; }
    }
}
