/*
 * Project flags: Default is zero and UseCustomStatus is one.
 */
namespace Storage.Server.Contracts.Projects
{
    public enum ProjectFlags
    {
        Default = 0,
        UseCustomStatus = 1
    }
}
