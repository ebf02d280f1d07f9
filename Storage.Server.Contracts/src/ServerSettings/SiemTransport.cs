/*
 * Transport for SIEM: Tcp is the zero default and Udp is one.
 */
namespace Storage.Server.Contracts.ServerSettings
{
    public enum SiemTransport
    {
        Tcp = 0,
        Udp = 1
    }
}
