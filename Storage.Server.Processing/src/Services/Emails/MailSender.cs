namespace Storage.Server.Processing.Services.Emails;

using System.Net.Mail;

/// <summary>
/// Почтовый клиент.
/// </summary>
public sealed class MailSender
{
    /// <summary>
    /// Инициализирует новый экземпляр класса <see cref="MailSender"/>
    /// </summary>
    /// <param name="configuration">Конфигурация.</param>
    public MailSender(EmailConfiguration configuration)
        : this(new SmtpClient
        {
            Port = configuration.Port,
            Host = configuration.Host,
            DeliveryMethod = configuration.DeliveryMethod,
            UseDefaultCredentials = configuration.UseDefaultCredentials,
            Credentials = configuration.Credentials,
            EnableSsl = configuration.EnableSsl,
        })
    {
        // This check runs after the chained constructor has already read the configuration, so a
        // null configuration fails with a NullReferenceException there before reaching this line.
        ArgumentNullException.ThrowIfNull(configuration);
    }

    /// <summary>
    /// Инициализирует новый экземпляр класса <see cref="MailSender"/>
    /// </summary>
    /// <param name="smtpClient">Smtp клиент.</param>
    public MailSender(SmtpClient smtpClient)
    {
        ArgumentNullException.ThrowIfNull(smtpClient);

        // The client is owned by this instance and never disposed here; it is shared by every Send
        // call.
        _smtpClient = smtpClient;
    }

    /// <summary>
    /// Smtp клиент.
    /// </summary>
    private readonly SmtpClient _smtpClient;

    /// <summary>
    /// Отправляет почту.
    /// </summary>
    /// <param name="message">Email.</param>
    public void Send(MailMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);

        // Sending is synchronous and SMTP errors propagate to the caller unchanged.
        _smtpClient.Send(message);
    }
}
