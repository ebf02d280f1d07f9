/*
 * Log output format choice; CEF is 0 and the default.
 */
namespace Storage.Server.Contracts.ServerSettings
{
    public enum SiemFormat
    {
        CEF = 0,
        LEEF = 1
    }
}
