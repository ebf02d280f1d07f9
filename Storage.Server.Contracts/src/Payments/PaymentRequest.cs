namespace Storage.Server.Contracts.Payments
{
    /// <summary>
    /// Base of CashlessPaymentRequest. Quantity and DiskSpaceGb are plain ints with no range check,
    /// and UserId stays null unless set.
    /// </summary>
    public class PaymentRequest
    {
        // Идемпотентность платежа, для платежа в банк используется OrderId
        public string IdempontenceCode { get; set; }

        /// <summary>
        /// 1С-идентификатор ордера
        /// </summary>
        public string OrderId { get; set; }

        /// <summary>
        /// Идентификатор тарифа
        /// </summary>
        public int TariffId { get; set; }

        /// <summary>
        /// Количество лицензий в заказе
        /// </summary>
        public int Quantity { get; set; }

        /// <summary>
        /// Количество превышенного места
        /// </summary>
        public int DiskSpaceGb { get; set; }

        /// <summary>
        /// Идентификатор пользователя Internal только
        /// </summary>
        public int? UserId { get; set; }

        /// <summary>
        /// Тип платежа
        /// </summary>
        public PaymentRequestType Type { get; set; }

        /// <summary>
        /// Токен для 1С
        /// </summary>
        public string Token { get; set; }
    }
}
