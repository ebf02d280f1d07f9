using Storage.Server.Dal.Emails.Entities;

namespace Storage.Server.Services.Emails.Entities
{
    /// <summary>
    /// Запрос открытия почтового транспортного соединения.
    /// </summary>
    public sealed class OpenImapRequest
    {
        /// <summary>
        /// Таймаут подключения по умолчанию.
        /// </summary>
        public const int DefaultTimeoutMs = 15000;

        /// <summary>
        /// Email-аккаунт, которому принадлежит соединение.
        /// </summary>
        public UserEmail Email { get; set; }

        /// <summary>
        /// Требуется ли расшифровка транспортного пароля.
        /// </summary>
        public bool Decrypt { get; set; } = true;

        /// <summary>
        /// Пропускает учет неудачной авторизации.
        /// </summary>
        public bool SkipAuthTracking { get; set; }

        /// <summary>
        /// Таймаут подключения в миллисекундах.
        /// </summary>
        public int Timeout { get; set; } = DefaultTimeoutMs;
    }
}
