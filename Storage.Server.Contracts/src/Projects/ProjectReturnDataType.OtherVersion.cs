/*
 * What data to return; FlexibleTables, 5, equals Tasks|Projects (4|1) and is not a separate bit.
 */
namespace Storage.Server.Contracts.Projects
{
    public enum ProjectReturnDataType
    {
        All = 0,
        Projects = 1,
        Sprints = 2,
        Tasks = 4,
        FlexibleTables = 5
    }
}
