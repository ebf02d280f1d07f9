/*
 * Outcome of setting a password by code: changed or expired link.
 */
namespace Storage.Server.Services.Auth.Entities
{
    public enum ChangePasswordStatus
    {
        Changed = 0,
        ExpiredLink = 1
    }
}
