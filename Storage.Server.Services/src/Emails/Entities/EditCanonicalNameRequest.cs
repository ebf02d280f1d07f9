namespace Storage.Server.Services.Emails.Entities
{
    /// <summary>
    /// Запрос изменения канонического имени.
    /// </summary>
    public sealed class EditCanonicalNameRequest
    {
        /// <summary>
        /// Идентификатор почтового ящика.
        /// </summary>
        public long EmailId { get; set; }

        /// <summary>
        /// Новое каноническое имя.
        /// </summary>
        public string CanonicalName { get; set; }
    }
}
