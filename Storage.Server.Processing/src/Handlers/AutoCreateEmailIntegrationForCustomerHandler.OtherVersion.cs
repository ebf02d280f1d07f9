/*
 * Links a mailbox for each user of the customer in an AutoCreateEmailIntegrationForCustomer
 * message when the user's email matches a configured mail server. It loads the customer's server
 * configurations once and stops early when there are none. It then walks the customer's users,
 * reloading each one and skipping users with no email or with emails already linked. For each
 * remaining user it picks the first configuration whose Domains text occurs in the email and asks
 * the integration service whether the mailbox exists. It then either resets the mailbox password
 * and records it as existing, or saves a new linked email, and a failure for one user is logged
 * before the loop moves on.
 */
using Bsa.Msa.Common.Services.MessageHandling;
using Microsoft.Extensions.Logging;
using Storage.Server.Common;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Messages;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Emails;
using Storage.Server.Services.Emails;
using Storage.Server.Services.Emails.Entities;

namespace Storage.Server.Processing.Handlers
{
    public sealed class AutoCreateEmailIntegrationForCustomerHandler : IMessageHandler<AutoCreateEmailIntegrationForCustomer>
    {
        private readonly IEmailService _emailService;
        private readonly IEmailServerIntegrationService _emailServerIntegrationService;
        private readonly IUserRepository _userRepository;
        private readonly IEmailServerRepository _emailServerRepository;
        private readonly IUserEmailService _userEmailService;
        private readonly ILogger _logger;

        public AutoCreateEmailIntegrationForCustomerHandler(ILoggerFactory loggerFactory, IEmailService emailService, IEmailServerIntegrationService emailServerIntegrationService,
            IUserRepository userRepository, IEmailServerRepository emailServerRepository, IUserEmailService userEmailService)
        {
            _emailService = emailService;
            _emailServerIntegrationService = emailServerIntegrationService;
            _userRepository = userRepository;
            _emailServerRepository = emailServerRepository;
            _userEmailService = userEmailService;
            _logger = loggerFactory.CreateLogger<AutoCreateEmailIntegrationForCustomerHandler>();
        }

        public void Handle(AutoCreateEmailIntegrationForCustomer message)
        {
            ArgumentNullException.ThrowIfNull(message);
            var configurations = _emailServerRepository.GetServer(message.CustomerId);

            if (!configurations.FastAny())
            {
                if (_logger.IsEnabled(LogLevel.Information)) _logger.LogInformation("Not found any server configuration for customer {MessageCustomerId}", message.CustomerId);
                return;
            }

            if (_logger.IsEnabled(LogLevel.Information)) _logger.LogInformation("Start link emails for customer {MessageCustomerId}", message.CustomerId);

            var users = _userRepository.GetUsersByCustomers([message.CustomerId]);

            foreach (var user in users)
            {
                // A fresh password per user: the first seven characters of the SHA-1 hash string
                // of a new GUID, followed by the fixed suffix "Fa1@", eleven characters in all.
                var password = StringHelper.GetSha1Hash(Guid.NewGuid().ToString()).Substring(0, 7) + "Fa1@";

                try
                {
                    // Reloads the user by Id rather than using the list entry; a null result or an
                    // empty email skips the user.
                    var userItem = _userRepository.Get(user.Id);

                    if (string.IsNullOrEmpty(userItem?.Email))
                        continue;

                    // Users that already have any email returned by GetUserEmails are left alone,
                    // so running the handler again does not link a second address.
                    if (_userEmailService.GetUserEmails(userItem, false).FastAny())
                    {
                        _logger.LogWarning("Already linked {UserEmail}", userItem.Email);
                        continue;
                    }

                    if (_logger.IsEnabled(LogLevel.Information)) _logger.LogInformation("Try to set email password user: {UserId}; {UserEmail}", userItem.Id, userItem.Email);

                    var email = new Dal.Emails.Entities.UserEmail();

                    var configuration = configurations.FirstOrDefault(x => userItem.Email.Contains(x.Domains));

                    // A matching configuration is used only if the integration service reports it
                    // is set up; otherwise the user falls to the warning branch below.
                    var canIntegration = configuration != null && _emailServerIntegrationService.HasIntegrationSetup(configuration);

                    if (canIntegration)
                    {
                        email.Password = password;
                        email.Email = userItem.Email;
                        email.UserId = userItem.Id;
                        email.EmailServer = configuration!;

                        var check = _emailServerIntegrationService.CheckEmailExists(email);

                        switch (check)
                        {
                            // An existing mailbox is given the generated password, the same one
                            // stored on the email record, and the record is then saved through
                            // SaveExists.
                            case EmailExistsStatus.Exists:
                                _emailServerIntegrationService.ChangePassword(password, email);
                                _logger.LogWarning("Already exists {UserEmail}", userItem.Email);
                                _emailService.SaveExists(email, userItem, true);
                                break;
                            // Invalid data only logs; nothing is saved for this user.
                            case EmailExistsStatus.Invalid:
                                _logger.LogWarning("Invalid data {UserEmail}", userItem.Email);
                                break;
                            // Any other status is treated as a new mailbox and saved with IsLink
                            // set.
                            default:
                                _emailService.Save(new Services.Emails.Entities.SaveEmailRequest { Email = email, User = userItem, IsLink = true });

                                if (_logger.IsEnabled(LogLevel.Information))
                                    _logger.LogInformation("Success linked email password user: {UserId}; {UserEmail}", userItem.Id, userItem.Email);

                                break;
                        }
                    }
                    else
                    {
                        _logger.LogWarning("Server not found for domain or does not exists integration {UserEmail}", userItem.Email);
                    }
                }
                catch (Exception e)
                {
                    // Catching per user keeps one failing user from stopping the rest; the log
                    // uses the id from the list entry, since the reloaded user may not exist.
                    _logger.LogError(e, "{Id}; {EMessage}", user.Id, e.Message);
                }
            }
        }
    }
}
