/*
 * Per-user delete result pairing a SafeUserOperationStatus with its UserId.
 */
namespace Storage.Server.Controllers.Models.V2.Profile
{
    public sealed class UserDeleteStatus
    {
        public SafeUserOperationStatus Status { get; set; }
        public long UserId { get; set; }
    }
}
