/*
 * Eight levels numbered implicitly in declaration order, from Emergency 0 to Debug 7.
 */
namespace Storage.Server.Services.Settings.Entities
{
    public enum UserActionPriorityLevel
    {
        Emergency,
        Alert,
        Critical,
        Error,
        Warning,
        Notice,
        Info,
        Debug
    }
}
