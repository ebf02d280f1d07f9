using Storage.Server.Contracts.Models;

namespace Storage.Server.Services.Emails.Entities
{
    /// <summary>
    /// Данные созданного импортом пользователя.
    /// </summary>
    public sealed class ImportedUserCredentials
    {
        /// <summary>
        /// Пользователь, созданный импортом.
        /// </summary>
        public User User { get; init; }

        /// <summary>
        /// Имя входа.
        /// </summary>
        public string Login { get; init; }

        /// <summary>
        /// Исходный пароль, созданный при импорте.
        /// </summary>
        public string GeneratedPassword { get; init; }

        /// <summary>
        /// Адрес портала для входа.
        /// </summary>
        public string PortalName { get; init; }
    }
}
