/*
 * Kinds of common setting; None is first, so it is the default value.
 */
namespace Storage.Server.Services.Settings.Entities
{
    public enum CommonSettingType
    {
        None,

        Commands,

        CommonViewSettings,

        UserActionPriority,

        LoginPage
    }
}
