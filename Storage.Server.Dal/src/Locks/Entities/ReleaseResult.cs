/*
 * Carries a release result as a success flag plus an optional message.
 */
namespace Storage.Server.Dal.Locks.Entities
{
    public sealed class ReleaseResult
    {
        public bool Success { get; set; }
        public string? Message { get; set; }
    }
}
