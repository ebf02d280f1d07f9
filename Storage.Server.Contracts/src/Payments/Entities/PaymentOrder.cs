using System;
using Storage.Server.Contracts.Payments.Repositories;

namespace Storage.Server.Contracts.Payments.Entities
{
    /// <summary>
    /// A payment order as stored in the "Payments" table, plus the figures that CalcPayment works
    /// out for it (days, credit left on the current plan, extra days).
    /// </summary>
    public sealed class PaymentOrder
    {
        public long Id { get; set; }

        /// <summary>
        /// Customer (tenant) the order is paid for.
        /// </summary>
        public int UserId { get; set; }

        public double Amount { get; set; }

        /// <summary>
        /// Payment page address returned by the payment provider.
        /// </summary>
        public string Url { get; set; }

        public string Description { get; set; }

        /// <summary>
        /// The payment provider's id of the payment.
        /// </summary>
        public string ExternalId { get; set; }

        /// <summary>
        /// Our own order id, sent to the payment provider.
        /// </summary>
        public string OrderId { get; set; }

        public PaymentStatus Status { get; set; }

        /// <summary>
        /// Id of the tariff that is paid for.
        /// </summary>
        public int Type { get; set; }

        public string ConfirmationToken { get; set; }

        /// <summary>
        /// The serialised request the order was made from.
        /// </summary>
        public string Json { get; set; }

        public DateTime Timestamp { get; set; }

        /// <summary>
        /// Length of the paid tariff in days.
        /// </summary>
        public int Days { get; set; }

        /// <summary>
        /// True when the tenant has no current paid quota and a new one is created.
        /// </summary>
        public bool CreateNewQuota { get; set; }

        /// <summary>
        /// The tenant's current paid quota, if any.
        /// </summary>
        public TenantQuota CurrentTariff { get; set; }

        /// <summary>
        /// Money left on the current plan, credited to this order.
        /// </summary>
        public double Remaining { get; set; }

        /// <summary>
        /// Days added to the new plan for the credited money.
        /// </summary>
        public double AdditionalDays { get; set; }
    }
}
