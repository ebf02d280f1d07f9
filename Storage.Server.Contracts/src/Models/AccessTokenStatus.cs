/*
 * Token states; Disabled is 0, so a default value reads as disabled.
 */
namespace Storage.Server.Contracts.Models
{
    public enum AccessTokenStatus
    {
        Disabled    = 0,
        Active      = 1,
        Refreshed   = 2
    }
}
