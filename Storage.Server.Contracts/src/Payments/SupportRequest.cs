namespace Storage.Server.Contracts.Payments
{
    /// <summary>
    /// Заявка в бухгалтерию
    /// </summary>
    public sealed class SupportRequest
    {
        /// <summary>
        /// URL на страницу, с которой запрошен счёт
        /// </summary>
        public string Referer { get; set; }

        /// <summary>
        /// Компания
        /// </summary>
        public string Company { get; set; }

        /// <summary>
        /// Имя
        /// </summary>
        public string FirstName { get; set; }

        /// <summary>
        /// Фамилия
        /// </summary>
        public string LastName { get; set; }

        /// <summary>
        /// Комментарий
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Должность
        /// </summary>
        public string Position { get; set; }

        /// <summary>
        /// Почта
        /// </summary>
        public string Email { get; set; }

        /// <summary>
        /// Телефон
        /// </summary>
        public string Phone { get; set; }

        /// <summary>
        /// Кол-во пользователей
        /// </summary>
        public int UserCount { get; set; }
    }
}
