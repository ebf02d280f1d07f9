using System.Net.Mail;

namespace Storage.Server.Processing.Services.Emails
{
    /// <summary>
    /// Представляет сущность отвечающую за отправку электронных писем
    /// </summary>
    public sealed class MailSender
    {
        private readonly SmtpClient _smtpClient;

        /// <summary>
        /// Инициализирует экземпляр класса <see cref="MailSender"/>
        /// </summary>
        /// <param name="configuration">Конфигурация почтовой службы</param>
        public MailSender(EmailConfiguration configuration)
            : this(new SmtpClient
            {
                Port = configuration.Port,
                Host = configuration.Host,
                DeliveryMethod = configuration.DeliveryMethod,
                UseDefaultCredentials = configuration.UseDefaultCredentials,
                Credentials = configuration.Credentials,
                EnableSsl = configuration.EnableSsl
            })
        {
            ArgumentNullException.ThrowIfNull(configuration);
        }

        /// <summary>
        /// Инициализирует экземпляр класса <see cref="MailSender"/>
        /// </summary>
        /// <param name="smtpClient">Smtp-клиент</param>
        public MailSender(SmtpClient smtpClient)
        {
            ArgumentNullException.ThrowIfNull(smtpClient);

            _smtpClient = smtpClient;
        }

        /// <summary>
        /// Отправить письмо с вложенными файлами
        /// </summary>
        /// <param name="message">Письмо</param>
        public void Send(MailMessage message)
        {
            ArgumentNullException.ThrowIfNull(message);

            // Synchronous send; SMTP errors reach the caller unchanged.
            _smtpClient.Send(message);
        }
    }
}
