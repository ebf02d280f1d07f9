using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Emails.Entities;

namespace Storage.Server.Services.Emails.Entities
{
    /// <summary>
    /// Описывает запрос сохранения почтового сообщения.
    /// </summary>
    public sealed class SaveEmailRequest
    {
        /// <summary>
        /// Почтовый аккаунт, в котором выполняется сохранение.
        /// </summary>
        public UserEmail Email { get; set; }

        /// <summary>
        /// Пользователь, от имени которого выполняется сохранение.
        /// </summary>
        public User User { get; set; }

        /// <summary>
        /// Определяет, что сообщение добавляется как ссылка в другую папку.
        /// </summary>
        public bool IsLink { get; set; }

        /// <summary>
        /// Разрешает пропустить проверку существования сообщения.
        /// </summary>
        public bool SkipExists { get; set; }
    }
}
