/*
 * Migrates every mailbox of one customer's users onto an integrated destination mail server by
 * queuing one IMAP migration message per mailbox. Handle first validates the request and loads the
 * destination server and the customer's users; if any check fails, it logs the reason and
 * publishes nothing. For each mailbox, PrepareMigrationMessage checks the source settings and
 * skips mailboxes already on the destination. It then decrypts the password and creates the
 * mailbox on the destination before it builds the source and destination connections. Every skip
 * is logged and yields null, so one bad mailbox never stops the rest. All messages from one run
 * share a correlation prefix, followed by the mailbox id.
 */
using Bsa.Msa.Common.Services.MessageHandling;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Microsoft.Extensions.Logging;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts.Emails;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Emails;
using Storage.Server.Dal.Emails.Entities;
using Storage.Server.Services.Auth;
using Storage.Server.Services.Emails;
using System;
using System.Collections.Generic;

namespace Storage.Server.Processing.Handlers.Emails
{
    /// <summary>
    /// Обработчик задачи миграции всей организации в интегрированный почтовый сервер
    /// </summary>
    public sealed class MigrateOrganizationToIntegratedMailboxesMessageHandler : IMessageHandler<MigrateOrganizationToIntegratedMailboxesMessage>
    {
        private readonly IUserRepository _userRepository;
        private readonly IUserEmailRepository _userEmailRepository;
        private readonly IEmailServerRepository _emailServerRepository;
        /// <summary>
        /// Decrypts stored mailbox passwords; the plaintext is used for both connections and for
        /// creating the destination mailbox.
        /// </summary>
        private readonly ICsCryptoStorageService _cryptoStorageService;
        /// <summary>
        /// Used to check that the destination server has integration set up and to create mailboxes
        /// on it.
        /// </summary>
        private readonly IEmailServerIntegrationService _emailServerIntegrationService;
        /// <summary>
        /// Publishes one MigrateImapMailboxMessage per mailbox that passes every check.
        /// </summary>
        private readonly ISingleRmqBus _bus;
        private readonly ILogger _logger;

        /// <summary>
        /// Конструктор обработчика задачи миграции
        /// </summary>
        /// <param name="userRepository">Репозиторий пользователей</param>
        /// <param name="userEmailRepository">Репозиторий почтовых ящиков</param>
        /// <param name="emailServerRepository">Репозиторий почтовых серверов</param>
        /// <param name="cryptoStorageService">Сервис работы с зашифрованными паролями</param>
        /// <param name="emailServerIntegrationService">Общий сервис интеграции почтовых серверов</param>
        /// <param name="bus">Шина сообщений</param>
        /// <param name="loggerFactory">Фабрика логгеров</param>
        public MigrateOrganizationToIntegratedMailboxesMessageHandler(IUserRepository userRepository,
                                                                      IUserEmailRepository userEmailRepository,
                                                                      IEmailServerRepository emailServerRepository,
                                                                      ICsCryptoStorageService cryptoStorageService,
                                                                      IEmailServerIntegrationService emailServerIntegrationService,
                                                                      ISingleRmqBus bus,
                                                                      ILoggerFactory loggerFactory)
        {
            _userRepository = userRepository;
            _userEmailRepository = userEmailRepository;
            _emailServerRepository = emailServerRepository;
            _cryptoStorageService = cryptoStorageService;
            _emailServerIntegrationService = emailServerIntegrationService;
            _bus = bus;
            // The logger category is this handler's type.
            _logger = loggerFactory.CreateLogger<MigrateOrganizationToIntegratedMailboxesMessageHandler>();
        }

        /// <summary>
        /// Обрабатывает сообщение миграции организации
        /// </summary>
        public void Handle(MigrateOrganizationToIntegratedMailboxesMessage message)
        {
            // A false result means the reason was already logged and nothing is published.
            if (!TryPrepareIntegratedMigrationContext(message,
                                                      out EmailServer integratedServer,
                                                      out List<ShortUser> users))
            {
                return;
            }
            
            // Without a CorrelationId, a fresh GUID in "N" format is used, which is 32 hex digits
            // with no hyphens. Each message id then becomes prefix:emailId, for example "abc:42"
            // for mailbox 42.
            var correlationPrefix = string.IsNullOrEmpty(message.CorrelationId)
                ? Guid.NewGuid().ToString("N")
                : message.CorrelationId;

            // Counts only messages actually published, not mailboxes that were skipped.
            var queuedMessages = 0;
            foreach (var user in users)
            {
                // Users with a null or empty mailbox list are skipped silently.
                var userEmails = _userEmailRepository.GetByUserId(user.Id);
                if (userEmails == null || userEmails.Count == 0)
                {
                    continue;
                }

                foreach (var email in userEmails)
                {
                    // A null result means the mailbox was skipped, and the reason is already
                    // logged.
                    var dto = PrepareMigrationMessage(email,
                                                      integratedServer,
                                                      correlationPrefix,
                                                      message.SourceAllowInvalidCertificates,
                                                      message.DestinationAllowInvalidCertificates);
                    if (dto == null)
                    {
                        continue;
                    }

                    // Handle has no catch, so an exception from publishing ends the run, and
                    // messages already published stay queued.
                    _bus.Publish(dto);
                    queuedMessages++;
                    _logger.LogInformation("Queued integrated IMAP migration for customer {CustomerId}, user {UserId}, email {Email}",
                                           message.CustomerId,
                                           email.UserId,
                                           email.Email);
                }
            }
            
            // The summary count covers this customer's run only.
            _logger.LogInformation("Integrated migration tasks queued: {Count} for customer {CustomerId}", queuedMessages, message.CustomerId);
        }

        /// <summary>
        /// Преобразует почтовый ящик в сообщение миграции
        /// </summary>
        private MigrateImapMailboxMessage PrepareMigrationMessage(UserEmail email,
                                                                  EmailServer destinationServer,
                                                                  string correlationPrefix,
                                                                  bool sourceAllowInvalid,
                                                                  bool destinationAllowInvalid)
        {
            // The checks run in order, and the destination mailbox is created only after the
            // source settings and password have passed.
            if (email.EmailServer == null)
            {
                _logger.LogWarning("Email {EmailId} skipped: source server not configured", email.Id);
                return null;
            }

            // The source needs a non-blank IMAP host and a positive port.
            if (string.IsNullOrWhiteSpace(email.EmailServer.ImapServer) || email.EmailServer.ImapPort <= 0)
            {
                _logger.LogWarning("Email {EmailId} skipped: IMAP settings are missing for source", email.Id);
                return null;
            }

            // Mailboxes whose source already matches the destination host and port are left as
            // they are.
            if (IsSameServer(email.EmailServer, destinationServer))
            {
                _logger.LogInformation("Email {EmailId} already points to destination server, skipping", email.Id);
                return null;
            }

            // When decryption fails, the stored value comes back unchanged, so this non-empty
            // check still passes.
            var password = GetPassword(email);
            if (string.IsNullOrEmpty(password))
            {
                _logger.LogWarning("Email {EmailId} skipped: password is empty", email.Id);
                return null;
            }

            // This step can create a mailbox on the destination server as a side effect, before
            // any message is built.
            if (!EnsureDestinationMailbox(email, destinationServer, password))
            {
                return null;
            }

            // The same password serves both servers, and each side gets its own
            // certificate-validation flag from the request.
            var source = CreateConnection(email, email.EmailServer, password, sourceAllowInvalid);
            if (source == null)
            {
                _logger.LogWarning("Email {EmailId} skipped: unable to compose source connection", email.Id);
                return null;
            }

            var destination = CreateConnection(email, destinationServer, password, destinationAllowInvalid);
            if (destination == null)
            {
                _logger.LogWarning("Email {EmailId} skipped: unable to compose destination connection", email.Id);
                return null;
            }

            // The correlation id combines the run prefix with the mailbox id, so each mailbox in a
            // run gets a distinct id.
            return new MigrateImapMailboxMessage
            {
                Source = source,
                Destination = destination,
                CorrelationId = $"{correlationPrefix}:{email.Id}"
            };
        }

        /// <summary>
        /// Гарантирует наличие почтового ящика на новом сервере
        /// </summary>
        private bool EnsureDestinationMailbox(UserEmail email, EmailServer destinationServer, string password)
        {
            // The destination record is built only in memory, with the plaintext password and the
            // destination server, and its Id is never set.
            var destinationEmail = new UserEmail
            {
                Email = email.Email,
                Login = email.Login,
                Password = password,
                UserId = email.UserId,
                EmailServer = destinationServer
            };

            try
            {
                // Success, or an existing mailbox, lets migration continue for this mailbox.
                _emailServerIntegrationService.AddEmailCheckExists(destinationEmail.Email, password, destinationEmail);
                return true;
            }
            catch (ApiException ex) when (ex.ErrorCodes == 54015)
            {
                // ErrorCodes 54015 is handled as the mailbox already existing, as the log says, so
                // the migration goes ahead.
                _logger.LogDebug("Mailbox {Email} already exists on server {ServerId}", email.Email, destinationServer.Id);
                return true;
            }
            catch (ApiException ex)
            {
                // Any other API error skips this mailbox at warning level.
                _logger.LogWarning(ex, "Unable to provision mailbox {Email} on server {ServerId}", email.Email, destinationServer.Id);
                return false;
            }
            catch (Exception ex)
            {
                // Other exceptions also skip the mailbox, at error level, without stopping the
                // loop in Handle.
                _logger.LogError(ex, "Failed to ensure mailbox {Email} on server {ServerId}", email.Email, destinationServer.Id);
                return false;
            }
        }

        /// <summary>
        /// Создаёт объект подключения для IMAP-клиента
        /// </summary>
        private static ImapMailboxConnection CreateConnection(UserEmail email, EmailServer server, string password, bool allowInvalidCertificates)
        {
            // A missing server gives null, and the caller logs a skip.
            if (server == null)
            {
                return null;
            }

            // A missing host or a port of 0 or below gives null, matching the checks made earlier
            // for source and destination.
            if (string.IsNullOrWhiteSpace(server.ImapServer) || server.ImapPort <= 0)
            {
                return null;
            }

            // Credentials come from the mailbox, while host, port, login type and connection
            // security come from the given server.
            return new ImapMailboxConnection
            {
                Email = email.Email,
                Login = email.Login,
                Password = password,
                Server = server.ImapServer,
                Port = server.ImapPort,
                LoginType = server.ImapLoginType,
                ConnectionSecurity = server.ImapConnectionType,
                AllowInvalidCertificates = allowInvalidCertificates
            };
        }

        /// <summary>
        /// Проверяет, совпадают ли почтовые серверы
        /// </summary>
        private static bool IsSameServer(EmailServer left, EmailServer right)
        {
            // When either server is null, the two are treated as different.
            if (left == null || right == null)
            {
                return false;
            }

            // Only port and host are compared, and host case is ignored, so "Mail.Host":993 and
            // "mail.host":993 count as the same server.
            return left.ImapPort == right.ImapPort &&
                   string.Equals(left.ImapServer, right.ImapServer, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Расшифровывает пароль почтового ящика
        /// </summary>
        private string GetPassword(UserEmail email)
        {
            // A null or empty password is returned as is, and the caller then skips the mailbox.
            if (string.IsNullOrEmpty(email.Password))
            {
                return email.Password;
            }

            try
            {
                return _cryptoStorageService.Decrypt(email.Password);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to decrypt password for email {EmailId}", email.Id);
                // On decryption failure the stored value is returned unchanged and only a warning
                // is logged.
                return email.Password;
            }
        }

        /// <summary>
        /// Both out values are set to null first; callers should use them only when the method
        /// returns true.
        /// </summary>
        private bool TryPrepareIntegratedMigrationContext(MigrateOrganizationToIntegratedMailboxesMessage message,
                                                          out EmailServer destinationServer,
                                                          out List<ShortUser> users)
        {
            // A null message throws, and Handle does not catch the exception.
            ArgumentNullException.ThrowIfNull(message);

            destinationServer = null;
            users = null;

            // A CustomerId of 0 or below stops the run before any lookup.
            if (message.CustomerId <= 0)
            {
                _logger.LogWarning("CustomerId is not specified in integrated migration request");
                return false;
            }

            // The destination server id must be positive before the repository is queried.
            if (message.EmailServerId <= 0)
            {
                _logger.LogWarning("EmailServerId is not specified for integrated migration of customer {CustomerId}", message.CustomerId);
                return false;
            }

            destinationServer = _emailServerRepository.Get(message.EmailServerId);
            if (destinationServer == null)
            {
                _logger.LogWarning("Destination email server {EmailServerId} was not found", message.EmailServerId);
                return false;
            }

            // The destination needs the same IMAP host and port checks as each source.
            if (string.IsNullOrWhiteSpace(destinationServer.ImapServer) || destinationServer.ImapPort <= 0)
            {
                _logger.LogWarning("Destination server {EmailServerId} has no IMAP settings", message.EmailServerId);
                return false;
            }

            // Without integration setup on the destination, no mailbox could be created there, so
            // the run stops.
            if (!_emailServerIntegrationService.HasIntegrationSetup(destinationServer))
            {
                _logger.LogWarning("Destination server {EmailServerId} does not have KS2024 integration configured", message.EmailServerId);
                return false;
            }

            // Users are fetched for a list holding this single customer.
            users = _userRepository.GetUsersByCustomers(new List<int>
            {
                message.CustomerId
            });
            // A customer with no users ends the run, logged at information level rather than as a
            // warning.
            if (users == null || users.Count == 0)
            {
                _logger.LogInformation("No users found for customer {CustomerId}", message.CustomerId);
                return false;
            }

            return true;
        }
    }
}
