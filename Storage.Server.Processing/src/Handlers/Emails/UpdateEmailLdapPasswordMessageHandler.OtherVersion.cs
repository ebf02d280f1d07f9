/*
 * Updates a user's mailbox password for mailboxes on servers that use LDAP authentication. The
 * handler loads the user's mailboxes, and for each one that has a server, it reads the server's
 * integration settings from its Json. Settings are cached per server id within the call. When the
 * settings show an API with LDAP auth, it calls the local password change with the mailbox list
 * and the new password. A null message is ignored, and any exception is logged, not rethrown.
 */
using Bsa.Msa.Common.Services.MessageHandling;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Storage.Server.Contracts.Emails;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Messages;
using Storage.Server.Dal.Emails.Entities;
using Storage.Server.Services.Emails;
using System;
using System.Collections.Generic;

namespace Storage.Server.Processing.Handlers.Emails
{
    /// <summary>
    /// Обработчик сообщения обновления ldap пароля почтового ящика пользователя
    /// </summary>
    public sealed class UpdateEmailLdapPasswordMessageHandler : IMessageHandler<UpdateEmailLdapPasswordMessage>
    {
        private readonly IEmailService _emailService;
        private readonly IUserEmailService _userEmailService;
        private readonly ILogger _logger;
        
        public UpdateEmailLdapPasswordMessageHandler(IEmailService emailService,
                                                     ILoggerFactory loggerFactory,
                                                     IUserEmailService userEmailService)
        {
            _emailService = emailService;
            _userEmailService = userEmailService;
            // The logger category comes from the runtime type.
            _logger = loggerFactory.CreateLogger(GetType());
        }
        
        /// <summary>
        /// Обработчик сообщения обновления ldap пароля почтового ящика пользователя
        /// </summary>
        /// <param name="message">Объект сообщения</param>
        public void Handle(UpdateEmailLdapPasswordMessage message)
        {
            // A null message is ignored without logging.
            if (message is null)
            {
                return;
            }

            try
            {
                // Mailboxes are looked up by the user id from the message.
                var userEmails = _userEmailService.GetUserEmails(new()
                {
                    Id = message.UserId
                }, false);
                
                // The handler ends quietly when the user has no mailboxes.
                if (userEmails.FastAny())
                {
                    // Holds the settings already read during this call, keyed by server id, so
                    // mailboxes on the same server reuse one deserialized object.
                    var integrationMap = new Dictionary<long, EmailServerIntegrationSettings>();
                    foreach (var userEmail in userEmails)
                    {
                        // Mailboxes without a server are skipped.
                        var serverId = userEmail.EmailServer?.Id;
                        if (serverId.HasValue)
                        {
                            integrationMap.TryGetValue(serverId.Value, out var emailServerIntegrationSettings);
                            // A cached null counts as missing, so when deserialization returns
                            // null, the Json is read again for the next mailbox on that server.
                            if (emailServerIntegrationSettings is null)
                            {
                                // The Json on the mailbox's server is deserialized into
                                // integration settings.
                                emailServerIntegrationSettings
                                    = JsonConvert.DeserializeObject<EmailServerIntegrationSettings>(userEmail.EmailServer
                                                                                                                 .Json);
                                integrationMap[serverId.Value] = emailServerIntegrationSettings;
                            }
                        
                            // The password change runs only when the settings have an Api section
                            // with HasLdapAuth set.
                            if (emailServerIntegrationSettings?.Api is not null && emailServerIntegrationSettings.Api.HasLdapAuth)
                            {
                                // The call receives the whole userEmails list and the password
                                // from the message.
                                _emailService.ChangeEmailPasswordLocal(userEmails, message.Password);
                            }
                            
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged with the user id, and the handler returns normally.
                _logger.LogError(ex, "Change user {MessageUserId} emails ldap password error", message.UserId);
            }
        }
    }
}
