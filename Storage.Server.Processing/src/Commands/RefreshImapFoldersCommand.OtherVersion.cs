/*
 * Rebuilds the work for refreshing IMAP folders: it first hands a configured queue name to the
 * bus, then publishes one RefreshEmailFoldersMessage for each active email account returned by the
 * repository.
 */
using Bsa.Msa.Common.Services.Commands;
using Bsa.Msa.Common.Services.MessageHandling.Entities.Ver001;
using Bsa.Msa.Common.Settings;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Microsoft.Extensions.Logging;
using Storage.Server.Contracts.Emails;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Emails;

namespace Storage.Server.Processing.Commands
{
    // ReSharper disable once UnusedType.Global
    //it is used via reflection
	public sealed class RefreshImapFoldersCommand : ICommand
	{
        private readonly IUserEmailRepository _userEmailRepository;
        private readonly ISingleRmqBus _singleRmqBus;
        private readonly ILogger _logger;
        private readonly string _queueName;
        
        public RefreshImapFoldersCommand(ISettings settings, IUserEmailRepository userEmailRepository, ISingleRmqBus singleRmqBus, ILoggerFactory factory)
        {
            // Read from the purge setting, falling back to Refresh.Email.Imap.Folders.
            _queueName = MessageHandlerSettingsHelper.GetAttStrValue(settings, "purge", "Refresh.Email.Imap.Folders");
            _logger = factory.CreateLogger<RefreshImapFoldersCommand>();
            _userEmailRepository = userEmailRepository;
            _singleRmqBus = singleRmqBus;
        }

        public void Dispose()
        {
        }

        public void Execute()
        {
        	//purge Refresh.Email.Imap.Folders
        	if (!string.IsNullOrEmpty(_queueName))
	        {
		        // Skipped when the name is null or empty; otherwise it is passed to Publish before
		        // any folder messages are sent.
		        _singleRmqBus.Publish(_queueName);
	        }
	        
	        //fill Refresh.Email.Imap.Folders
            List<Dal.Emails.Entities.UserEmail> emails = _userEmailRepository.GetShortActiveEmails();
            // Logged before publishing, with the number of accounts that will each get a message.
            if (_logger.IsEnabled(LogLevel.Information))
                _logger.LogInformation("Start refresh imap command ({ActiveEmailsCount} emails)", emails.Count);

            foreach (Dal.Emails.Entities.UserEmail e in emails)
            {
                // The account's address fills both User.Email and EmailAddress, while EmailId is
                // the account's own id, distinct from the user id.
                _singleRmqBus.Publish(new RefreshEmailFoldersMessage
                {
                    User = new User
                    {
                        Id = e.UserId,
                        Email = e.Email
                    },
                    EmailId = e.Id,
                    EmailAddress = e.Email
                });
            }
        }
    }
}
