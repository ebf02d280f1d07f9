/*
 * Calendar day kinds by implicit numbering: Working 0, Holiday 1, Short 2.
 */
namespace Storage.Server.Contracts.Projects
{
    public enum WorkCalendarDayType
    {
        Working, Holiday, Short
    }
}
