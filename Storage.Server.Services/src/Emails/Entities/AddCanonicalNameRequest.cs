namespace Storage.Server.Services.Emails.Entities
{
    /// <summary>
    /// Запрос создания канонического имени.
    /// </summary>
    public sealed class AddCanonicalNameRequest
    {
        /// <summary>
        /// Оригинальный email-адрес, для которого создается правило.
        /// </summary>
        public string OriginalEmail { get; set; }

        /// <summary>
        /// Новый (переопределенный) email-адрес.
        /// </summary>
        public string RewriteTo { get; set; }

        /// <summary>
        /// Тип правила.
        /// </summary>
        public int Type { get; set; }
    }
}
