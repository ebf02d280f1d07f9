using System.Collections.Generic;

namespace Storage.Server.Contracts.Payments.Entities
{
    /// <summary>
    /// A customer's payment details; stored as the JSON of <see cref="Values"/> in
    /// "UserPaymentDetails".
    /// </summary>
    public sealed class PaymentDetails
    {
        public int UserId { get; set; }

        /// <summary>
        /// Stored form of <see cref="Values"/>.
        /// </summary>
        public string Json { get; set; }

        public List<PaymentDetailsParameter> Values { get; set; }
    }
}
