/*
 * Service states from Unknown 0 up to NotInstalled 5; Unknown is the default.
 */
namespace Storage.Server.Services.SystemMonitoring.Entities
{
    public enum SystemServiceState
    {
        Unknown = 0,

        Active,

        Inactive,

        Failed,

        Changing,

        NotInstalled
    }
}
