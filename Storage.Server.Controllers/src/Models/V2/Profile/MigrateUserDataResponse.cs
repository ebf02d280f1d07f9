/*
 * Response holding only the TaskId produced for a migration request.
 */
namespace Storage.Server.Controllers.Models.V2.Profile
{
    public sealed class MigrateUserDataResponse
    {
        public long TaskId { get; set; }
    }
}
