/*
 * Task states: Canceled and Error are negative, Unknown is 0, and the values 1 to 4 follow.
 */
namespace Storage.Server.Contracts.UserTasks
{
    public enum UserTaskStatus
    {
        Canceled = -2,

        Error = -1,

        Unknown = 0,

        Register = 1,

        Start = 2,

        Done = 3,

        DoneWithErrors = 4
    }
}
