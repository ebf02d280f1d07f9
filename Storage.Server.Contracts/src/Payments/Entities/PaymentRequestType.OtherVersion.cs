/*
 * How a payment request is made; the values skip 3.
 */
namespace Storage.Server.Contracts.Payments.Entities
{
    public enum PaymentRequestType
    {
        Embedded = 0,
        Redirect = 1,
        External = 2,
        WithoutPay = 4
    }
}
