/*
 * Project option bits; Default is 0 and UseCustomStatus sets bit 1.
 */
namespace Storage.Server.Contracts.Projects
{
    public enum ProjectFlags
    {
        Default =           0x00,
        UseCustomStatus =   0x01
    }
}
