namespace Storage.Server.Contracts.Payments
{
    /// <summary>
    /// Adds customer contact fields to PaymentRequest. Token, UserId and the idempotence code are
    /// inherited, so they travel with this request too.
    /// </summary>
    public sealed class CashlessPaymentRequest : PaymentRequest
    {
        /// <summary>
        /// Ссылка на страницу заказа
        /// </summary>
        public string Link { get; set; }

        /// <summary>
        /// Имя компании
        /// </summary>
        public string Company { get; set; }

        /// <summary>
        /// ФИО заказчика
        /// </summary>
        public string Fio { get; set; }

        /// <summary>
        /// Электронная почта заказчика
        /// </summary>
        public string Email { get; set; }

        /// <summary>
        /// Телефон заказчика
        /// </summary>
        public string Phone { get; set; }

        /// <summary>
        /// Комментарий к заказу
        /// </summary>
        public string Text { get; set; }
    }
}
