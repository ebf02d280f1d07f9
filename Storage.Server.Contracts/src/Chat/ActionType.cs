/*
 * Kinds of membership change; Unknown, value zero, is the default.
 */
namespace Storage.Server.Contracts.Chat
{
    public enum ActionType
    {
        Unknown,

        Created,

        Invited,

        Entered,

        Removed,

        Leaved,

        Rejected,

        Blocked
    }
}
