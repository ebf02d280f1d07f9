/*
 * Request selecting one migration batch by its BatchTaskId.
 */
namespace Storage.Server.Controllers.Models.V2.Profile
{
    public sealed class UserDataMigrationBatchStatusRequest
    {
        public long BatchTaskId { get; set; }
    }
}
