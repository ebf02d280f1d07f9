/*
 * Sprint status: None is zero, then Start is 1 and End is 2.
 */
namespace Storage.Server.Contracts.Projects
{
    public enum ProjectSprintStatus
    {
        None = 0,
        Start = 1,
        End = 2
    }
}
