/*
 * Project statuses run from Deleted at -1 to NotStarted at 7; InActive is zero, so a default value
 * reads as InActive.
 */
namespace Storage.Server.Contracts.Projects
{
    public enum ProjectStatus
    {
        Deleted = -1,
        InActive = 0,
        Active = 1,
        BeExecuted = 2,
        InProcess = 3,
        Done = 4,
        Closed = 5,
        Custom = 6,
        NotStarted = 7
    }
}
