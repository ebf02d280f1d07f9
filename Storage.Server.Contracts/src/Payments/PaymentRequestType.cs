/*
 * Payment request kinds, each pinned to an explicit integer value from 0 to 2.
 */
namespace Storage.Server.Contracts.Payments
{
    public enum PaymentRequestType
    {
        Embedded = 0,
        Redirect = 1,
        External = 2
    }
}
