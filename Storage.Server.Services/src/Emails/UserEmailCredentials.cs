using System.Text.Json.Serialization;

namespace Storage.Server.Services.Emails
{
    /// <summary>
    /// Почта с расшифрованными учетными данными пользователя.
    /// </summary>
    public sealed class UserEmailCredentials
    {
        /// <summary>
        /// Идентификатор почтового ящика пользователя.
        /// </summary>
        public long UserEmailId { get; set; }

        /// <summary>
        /// Адрес электронной почты.
        /// </summary>
        [JsonPropertyName("email")]
        public string Email { get; set; }

        /// <summary>
        /// Логин для доступа к почтовому серверу.
        /// </summary>
        [JsonPropertyName("login")]
        public string Login { get; set; }

        /// <summary>
        /// Пароль для доступа к почтовому серверу.
        /// </summary>
        [JsonPropertyName("password")]
        public string Password { get; set; }
    }

    /// <summary>
    /// Запрос учетных данных почтового ящика.
    /// </summary>
    public sealed class UserEmailCredentialsRequest
    {
        /// <summary>
        /// Идентификатор почтового ящика пользователя.
        /// </summary>
        public long UserEmailId { get; set; }
    }
}
