/*
 * Two tariff history states; None is 0 and the default.
 */
namespace Storage.Server.Contracts.Payments.Entities
{
    public enum TariffHistoryState
    {
        None,
        Active
    }
}
