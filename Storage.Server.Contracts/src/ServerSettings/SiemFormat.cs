/*
 * Event output format for SIEM: CEF is zero and LEEF is one.
 */
namespace Storage.Server.Contracts.ServerSettings
{
    public enum SiemFormat
    {
        CEF = 0,
        LEEF = 1
    }
}
