using Storage.Server.Contracts.Payments.Entities;

namespace Storage.Server.Contracts.Payments.Messages
{
    /// <summary>
    /// Queue payload asking to refresh an order's status from the payment provider.
    /// </summary>
    public sealed class RefreshPaymentMessage
    {
        public PaymentOrder PaymentOrder { get; set; }
    }
}
