using Bsa.Msa.Common.Services.MessageHandling;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Messages;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Emails.Entities;
using Storage.Server.Services.Emails;

namespace Storage.Server.Processing.Handlers.Emails;

/// <summary>
///     Обработчик сообщения обновления пароля email через LDAP
///     Отвечает за синхронизацию пароля в почтовых ящиках, использующих LDAP-аутентификацию
/// </summary>
public sealed class UpdateEmailLdapPasswordMessageHandler : IMessageHandler<UpdateEmailLdapPasswordMessage>
{
    private readonly IEmailService _emailService;
    private readonly ILogger _logger;
    private readonly IUserEmailService _userEmailService;


    /// <summary>
    ///     Создает экземпляр обработчика сообщения обновления LDAP пароля
    /// </summary>
    /// <param name="emailService">Сервис для работы с почтовыми аккаунтами</param>
    /// <param name="loggerFactory">Фабрика логгеров</param>
    /// <param name="userEmailService">Сервис пользовательских email-ящиков</param>
    public UpdateEmailLdapPasswordMessageHandler(IEmailService emailService,
        ILoggerFactory loggerFactory,
        IUserEmailService userEmailService)
    {
        _emailService = emailService;
        _userEmailService = userEmailService;
        _logger = loggerFactory.CreateLogger(GetType());
    }


    /// <summary>
    ///     Обрабатывает сообщение об обновлении пароля для LDAP-ящиков пользователя
    /// </summary>
    /// <param name="message">Сообщение с новым паролем и идентификатором пользователя</param>
    public void Handle(UpdateEmailLdapPasswordMessage message)
    {
        // A null message is ignored without logging.
        if (message == null)
            return;

        try
        {
            // Loads the user's mailboxes by id alone, building a User with only Id set; the second
            // argument is passed as false.
            var userEmails = _userEmailService.GetUserEmails(new User { Id = message.UserId }, false);
            if (userEmails.FastAny())
            {
                // Server settings are parsed from JSON once per server id, so mailboxes on the
                // same server share one deserialized object.
                var serverCache = new Dictionary<long, EmailServerIntegrationSettings>();
                foreach (var userEmail in userEmails)
                {
                    var serverId = userEmail.EmailServer?.Id;
                    // Mailboxes without a bound server have no settings to check and are skipped.
                    if (!serverId.HasValue)
                        continue;

                    if (!serverCache.TryGetValue(serverId.Value, out var serverSettings))
                    {
                        // A null settings object from the JSON is cached too, so that server is
                        // not parsed again and counts as not using LDAP.
                        serverSettings = JsonConvert.DeserializeObject<EmailServerIntegrationSettings>(userEmail.EmailServer.Json);
                        serverCache.Add(serverId.Value, serverSettings);
                    }

                    if (serverSettings?.Api != null && serverSettings.Api.HasLdapAuth) _emailService.ChangeEmailPasswordLocal(userEmails, message.Password);
                }
            }
        }
        catch (Exception ex)
        {
            // Any failure is logged and swallowed, so the message is treated as handled and is not
            // retried here.
            _logger.LogError(ex, "Change user {MessageUserId} emails ldap password error", message.UserId);
        }
    }
}
