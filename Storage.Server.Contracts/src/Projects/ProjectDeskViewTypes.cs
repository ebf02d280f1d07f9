/*
 * Desk view kinds numbered from 1; no member is zero, so the default value names none.
 */
namespace Storage.Server.Contracts.Projects
{
    public enum ProjectDeskViewTypes
    {
        Kanban = 1,
        List = 2,
        Timeline = 3
    }
}
