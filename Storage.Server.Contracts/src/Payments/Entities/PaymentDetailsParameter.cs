namespace Storage.Server.Contracts.Payments.Entities
{
    /// <summary>
    /// One named value of a customer's payment details.
    /// </summary>
    public sealed class PaymentDetailsParameter
    {
        public string Name { get; set; }

        public string Value { get; set; }
    }
}
