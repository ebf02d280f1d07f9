/*
 * For one customer, links each of the customer's users to a mailbox on that customer's email
 * servers. If no server configuration exists, it returns at once. For each user it loads the full
 * record and skips users with no email or with emails already linked. It picks the first server
 * whose Domains value is a substring of the email, and only if that server has an integration set
 * up does it ask whether the mailbox exists. An existing mailbox gets the new password and is
 * saved as existing, an invalid one is skipped, and any other status saves a new linked email.
 * Errors are caught per user, so the loop continues.
 */
using Bsa.Msa.Common.Services.MessageHandling;
using Microsoft.Extensions.Logging;
using Storage.Server.Common;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Messages;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Emails;
using Storage.Server.Dal.Emails.Entities;
using Storage.Server.Services.Emails;
using Storage.Server.Services.Emails.Entities;

namespace Storage.Server.Processing.Handlers;

/// <inheritdoc cref="IMessageHandler{TMessageType}" />
public sealed class AutoCreateEmailIntegrationForCustomerHandler : IMessageHandler<AutoCreateEmailIntegrationForCustomer>
{
	private readonly IEmailService             _emailService;
	private readonly IEmailServerIntegrationService _emailServerIntegrationService;
	private readonly IUserRepository           _userRepository;
	private readonly IEmailServerRepository _emailServerRepository;
	private readonly IUserEmailService         _userEmailService;

	private readonly ILogger _logger;

	/// <inheritdoc />
	public AutoCreateEmailIntegrationForCustomerHandler(
		ILoggerFactory loggerFactory,
		IEmailService emailService,
		IEmailServerIntegrationService emailServerIntegrationService,
		IUserRepository userRepository,
		IEmailServerRepository emailServerRepository,
		IUserEmailService userEmailService)
	{
		_emailService             = emailService;
		_emailServerIntegrationService = emailServerIntegrationService;
		_userRepository           = userRepository;
		_emailServerRepository = emailServerRepository;
		_userEmailService         = userEmailService;
		_logger                   = loggerFactory.CreateLogger<AutoCreateEmailIntegrationForCustomerHandler>();
	}

	/// <inheritdoc />
	public void Handle(AutoCreateEmailIntegrationForCustomer message)
	{
		ArgumentNullException.ThrowIfNull(message);

		var servers = _emailServerRepository.GetServer(message.CustomerId);
		if (!servers.FastAny())
		{
			if (_logger.IsEnabled(LogLevel.Information))
			{
				_logger.LogInformation("Not found any server configuration for customer {MessageCustomerId}",
					message.CustomerId);
			}

			return;
		}

		if (_logger.IsEnabled(LogLevel.Information))
		{
			_logger.LogInformation("Start link emails for customer {MessageCustomerId}", message.CustomerId);
		}

		foreach (var userSimple in _userRepository.GetUsersByCustomers([ message.CustomerId ]))
		{
			// A separate password is built for each user from the first seven characters of the
			// SHA-1 hash of a new GUID plus a fixed suffix.
			var password     = $"{StringHelper.GetSha1Hash(Guid.NewGuid().ToString())[..7]}Fa1@";

			try
			{
				// A null user makes user?.Email null and hits the skip below, so user is non-null
				// from here on.
				var user = _userRepository.Get(userSimple.Id);
				if (string.IsNullOrEmpty(user?.Email))
				{
					continue;
				}

				if (_userEmailService.GetUserEmails(user, false).FastAny())
				{
					_logger.LogWarning("Already linked {UserEmail}", user.Email);
					continue;
				}

				if (_logger.IsEnabled(LogLevel.Information))
				{
					_logger.LogInformation("Try to set email password user: {UserId}; {UserEmail}",
						user.Id, user.Email);
				}

				var userEmail       = new UserEmail();
				// This is a plain substring test on the whole email; when several servers match,
				// the first in list order is used.
				var server = servers.FirstOrDefault(x => user.Email.Contains(x.Domains));
				if (server != null && _emailServerIntegrationService.HasIntegrationSetup(server))
				{
					userEmail.Password = password;
					userEmail.Email    = user.Email;
					userEmail.UserId   = user.Id;
					userEmail.EmailServer  = server;

					//Создание по конфигам необходимые интеграции
					switch (_emailServerIntegrationService.CheckEmailExists(userEmail))
					{
						// Если в системе уже существует такой пользователь - ставим пароль
						case EmailExistsStatus.Exists:
							// The password is changed on the mail server before saving, and
							// continue moves to the next user without the success log below.
							_emailServerIntegrationService.ChangePassword(password, userEmail);

							_logger.LogWarning("Already exists {UserEmail}", user.Email);
							_emailService.SaveExists(userEmail, user, true);

							continue;
						case EmailExistsStatus.Invalid:
							_logger.LogWarning("Invalid data {UserEmail}", user.Email);
							continue;
						// Any status other than Exists or Invalid creates a new email record
						// flagged as a link.
						default:
							_emailService.Save(new SaveEmailRequest
							{
								Email  = userEmail,
								User   = user,
								IsLink = true,
							});

							if (_logger.IsEnabled(LogLevel.Information))
							{
								_logger.LogInformation(
									"Success linked email password user: {UserId}; {UserEmail}",
									user.Id, user.Email);
							}

							break;
					}
				}
				else
				{
					_logger.LogWarning("Server not found for domain or does not exists integration {UserEmail}", user.Email);
				}
			}
			catch (Exception e)
			{
				// The exception is logged and not rethrown, so one failing user does not stop the
				// others and the handler returns normally.
				_logger.LogError(e, "{Id}; {EMessage}", userSimple.Id, e.Message);
			}
		}
	}
}
