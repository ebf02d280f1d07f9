/*
 * Absence kinds with implicit values from Vacation at 0 to Other at 4.
 */
namespace Storage.Server.Contracts.Projects
{
    public enum UserAbsenceType
    {
        Vacation,
        SickLeave,
        BusinessTrip,
        DayOff,
        Other
    }
}
