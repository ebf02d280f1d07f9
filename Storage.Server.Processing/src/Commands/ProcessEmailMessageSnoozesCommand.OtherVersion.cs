/*
 * Unsnoozes email messages whose snooze has expired, reading them from the repository in pages of
 * _batchSize. Each page's last SnoozeUntilUtc and MessageId are passed back as the cursor for the
 * next read, and every page uses one cutoff time taken at the start.
 */
using Bsa.Msa.Common.Services.Commands;
using Bsa.Msa.Common.Services.MessageHandling.Entities.Ver001;
using Bsa.Msa.Common.Settings;
using Microsoft.Extensions.Logging;
using Storage.Server.Contracts.Entities.Email;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Dal.Emails;
using Storage.Server.Services.Emails;

namespace Storage.Server.Processing.Commands
{
    // ReSharper disable once UnusedType.Global
    //it is used via reflection
    public sealed class ProcessEmailMessageSnoozesCommand : ICommand
    {
        private readonly ILogger _logger;
        private readonly IEmailMessageSnoozeRepository _emailMessageSnoozeRepository;
        private readonly IEmailMessageSnoozeService _emailMessageSnoozeService;
        private readonly int _batchSize;

        public ProcessEmailMessageSnoozesCommand(ILoggerFactory loggerFactory,
            IEmailMessageSnoozeRepository emailMessageSnoozeRepository,
            IEmailMessageSnoozeService emailMessageSnoozeService,
            ISettings settings)
        {
            _logger = loggerFactory.CreateLogger<ProcessEmailMessageSnoozesCommand>();
            _emailMessageSnoozeRepository = emailMessageSnoozeRepository;
            _emailMessageSnoozeService = emailMessageSnoozeService;
            // Page size comes from the batchSize setting, defaulting to 500.
            _batchSize = MessageHandlerSettingsHelper.GetAttIntValue(settings, "batchSize", 500);
        }

        public void Dispose()
        {
        }

        public void Execute()
        {
            _logger.LogInformation("Start ProcessEmailMessageSnoozesCommand");

            long lastId = 0;
            DateTime lastExpiredSnoozeAt = DateTime.MinValue;
            // Fixed once so every page is requested with the same cutoff.
            DateTime utcNow = DateTime.UtcNow;
            List<EmailMessageSnooze> expiredSnoozes;

            do
            {
                expiredSnoozes =
                    _emailMessageSnoozeRepository.GetExpired(utcNow, lastExpiredSnoozeAt, lastId, _batchSize);

                // An empty page ends the loop; it happens when the previous page was exactly full,
                // e.g. 1000 expired snoozes with a batch of 500 give pages of 500, 500 and then 0.
                if (!expiredSnoozes.FastAny())
                {
                    break;
                }

                // use it as an index in pagination
                lastExpiredSnoozeAt = expiredSnoozes[^1].SnoozeUntilUtc;
                // Both cursor values come from the page's last row and are passed to the next
                // GetExpired call together.
                lastId = expiredSnoozes[^1].MessageId;

                foreach (EmailMessageSnooze? expiredSnooze in expiredSnoozes)
                {
                    try
                    {
                        // A failure on one message is logged and the loop moves on, so one bad
                        // message does not stop the rest of the page or later pages.
                        _emailMessageSnoozeService.Unsnooze(expiredSnooze.MessageId, null);
                    }
                    catch (Exception exception)
                    {
                        _logger.LogError(exception, "Failed to unsnooze message {MessageId}", expiredSnooze.MessageId);
                    }
                }
            }
            while (expiredSnoozes.Count == _batchSize); //when count less batch size it is last page

            _logger.LogInformation("End ProcessEmailMessageSnoozesCommand");
        }
    }
}
