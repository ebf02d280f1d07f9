/*
 * Client application states: Deleted is negative, Active zero, Actual one.
 */
namespace Storage.Server.Dal.ClientApplications;

public enum ClientApplicationStatus
{
    Deleted = -1,
    Active = 0,
    Actual = 1
}
