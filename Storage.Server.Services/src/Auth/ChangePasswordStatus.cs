/*
 * Outcome codes of a password change: Changed, or ExpiredLink when the link has expired.
 */
namespace Storage.Server.Services.Auth
{
    public enum ChangePasswordStatus
    {
        Changed = 0,
        ExpiredLink = 1
    }
}
