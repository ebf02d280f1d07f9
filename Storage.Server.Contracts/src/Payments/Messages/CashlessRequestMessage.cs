using Storage.Server.Contracts.Payments.Entities;

namespace Storage.Server.Contracts.Payments.Messages
{
    /// <summary>
    /// Queue payload for a cashless (invoice) payment: the calculated order and the customer's
    /// request with its contact details.
    /// </summary>
    public sealed class CashlessRequestMessage
    {
        public PaymentOrder PaymentOrder { get; set; }
        public CashlessPaymentRequest Request { get; set; }
    }
}
