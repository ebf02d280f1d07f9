/*
 * Constants that name a mailbox lock: one aspect string and two entity-type codes.
 */
namespace Storage.Server.Contracts.BackgroundTasks
{
    public static class EmailMailboxLock
    {
        public const int UserEmailEntityType = 1;

        public const int CustomerEntityType = 2;

        public const string Aspect = "lock";
    }
}
