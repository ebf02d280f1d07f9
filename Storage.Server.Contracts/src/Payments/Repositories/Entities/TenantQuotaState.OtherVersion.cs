/*
 * Quota visibility state; None is 0 and the default.
 */
namespace Storage.Server.Contracts.Payments.Repositories.Entities
{
    public enum TenantQuotaState
    {
        None,
        Visible
    }
}
