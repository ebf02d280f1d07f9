using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.Mail;

namespace Storage.Server.Processing.Services.Emails
{
    /// <summary>
    /// Конфигурация для отправки электронной почты
    /// </summary>
    public sealed class EmailConfiguration
    {
        private NetworkCredential? _networkCredential;

        /// <summary>
        /// Учетная запись пользователя электронной почты
        /// </summary>
        public String Login { get; set; } = null!;

        /// <summary>
        /// Пароль учетной записи пользователя
        /// </summary>
        public String Password { get; set; } = null!;

        /// <summary>
        /// Хост smpt сервера
        /// </summary>
        public String Host { get; set; } = null!;

        /// <summary>
        /// Порт для соединения с smtp сервером
        /// </summary>
        public Int32 Port { get; set; }

        /// <summary>
        /// Использовать дефолтные учетные данные?
        /// </summary>
        public Boolean UseDefaultCredentials { get; set; }

        /// <summary>
        /// Использовать безопасное соединение (SSL)?
        /// </summary>
        [SuppressMessage("Sonar", "S1075", Justification = "По умолчанию используем безопасное соединение")]
        public Boolean EnableSsl { get; set; } = true;

        /// <summary>
        /// Способ отправки почты
        /// </summary>
        public SmtpDeliveryMethod DeliveryMethod { get; set; }

        /// <summary>
        /// Учетные данные на почтовом сервере
        /// </summary>
        public NetworkCredential Credentials
        {
            // Built lazily from Login and Password on first read; later changes to those do not
            // affect an already created credential unless Credentials is set again.
            get => _networkCredential ??= new NetworkCredential(Login, Password);
            set => _networkCredential = value;
        }
    }
}
