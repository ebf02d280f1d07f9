/*
 * Three notification modes, None 0, All 1 and Owner 2; None is the default.
 */
namespace Storage.Server.Services.Settings.Entities
{
    public enum NotificationEnableType
    {
        None,

        All,

        Owner
    }
}
