/*
 * Turns directory retention settings into delete and expiration-notification messages on the bus.
 * Execute first pages through the stored per-directory settings by offset, then applies
 * customer-level trash templates to users' trash-bin directories that have no trash setting of
 * their own. PublishMessages converts a setting's retention period into a cutoff date before now
 * and, unless notifications are disabled, a notification date a few days after that cutoff.
 */
using Bsa.Msa.Common.Services.Commands;
using Bsa.Msa.Common.Services.MessageHandling.Entities.Ver001;
using Bsa.Msa.Common.Settings;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Microsoft.Extensions.Logging;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Files;
using Storage.Server.Contracts.Messages;
using Storage.Server.Contracts.ServerSettings;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Settings;
using Storage.Server.Dal.Files.Entities;

namespace Storage.Server.Processing.Commands
{
    public sealed class ProcessFoldersClearSettingsCommand : ICommand
    {
        private readonly IDirectoriesRetentionPeriodSettingsRepository _directoriesRetentionPeriodSettingsRepository;
        private readonly IDocumentDirectoryRepository _documentDirectoryRepository;
        private readonly ISingleRmqBus _singleRmqBus;
        private readonly ILogger<ProcessFoldersClearSettingsCommand> _logger;

        /// <summary>
        /// Rows per GetBatch call, from the batchSize setting with a default of 100.
        /// </summary>
        private readonly int _batchSize;

        /// <summary>
        /// Day counts for the weekly and bi-weekly retention periods; the other periods are counted
        /// in months.
        /// </summary>
        private const int WeekDays = 7;
        private const int TwoWeekDays = 14;

        public ProcessFoldersClearSettingsCommand(ISettings settings,
            IDirectoriesRetentionPeriodSettingsRepository directoriesRetentionPeriodSettingsRepository,
            IDocumentDirectoryRepository documentDirectoryRepository,
            ISingleRmqBus singleRmqBus,
            ILoggerFactory loggerFactory)
        {
            _batchSize = MessageHandlerSettingsHelper.GetAttIntValue(settings, "batchSize", 100);
            _directoriesRetentionPeriodSettingsRepository = directoriesRetentionPeriodSettingsRepository;
            _documentDirectoryRepository = documentDirectoryRepository;
            _singleRmqBus = singleRmqBus;
            _logger = loggerFactory.CreateLogger<ProcessFoldersClearSettingsCommand>();
        }

        public void Dispose()
        {
        }

        public void Execute()
        {
            _logger.LogInformation("Start CleanDirectoriesCommand");
            // Offset paging stops only after a call returns an empty page, so 250 settings with a
            // batch of 100 take four calls (100, 100, 50, 0).
            int offset = 0;
            List<DirectoryRetentionPeriodSetting> directoriesRetentionPeriodSettings = new();

            do
            {
                directoriesRetentionPeriodSettings =
                    _directoriesRetentionPeriodSettingsRepository.GetBatch(offset, _batchSize);
                
                ProcessSettings(directoriesRetentionPeriodSettings);

                offset += _batchSize;
            }
            while (directoriesRetentionPeriodSettings.Count > 0);
            
            // Runs after all per-directory settings have been published.
            ProcessCustomerTrashTemplates();
        }

        private void ProcessSettings(List<DirectoryRetentionPeriodSetting> settings)
        {
            foreach (DirectoryRetentionPeriodSetting setting in settings)
            {
                if (setting.RetentionPeriod == ClearDirectoryPeriods.Disabled)
                {
                    continue;
                }

                // Uses the setting's own owner and directory, unlike the template path where owner
                // and directory come from each trash bin.
                PublishMessages(setting, setting.OwnerId, setting.OwnerType, setting.DirectoryId);
            }
        }

        private void ProcessCustomerTrashTemplates()
        {
            foreach (DirectoryRetentionPeriodSetting setting in _directoriesRetentionPeriodSettingsRepository
                         .GetCustomerTrashTemplates())
            {
                if (setting.RetentionPeriod == ClearDirectoryPeriods.Disabled)
                {
                    continue;
                }

                // The template's OwnerId is used as the customer id to find that customer's users'
                // trash-bin directories.
                List<DocumentDirectory> directories = _documentDirectoryRepository
                    .GetUserDirectoriesByCustomer(setting.OwnerId, DirectoryType.TrashBin);

                if (directories.Count > 0)
                {
                    // Directories without an owner are dropped here and again in the loop below,
                    // since the user id is needed both for the lookup and as the message owner.
                    List<long> customerUserIds = directories
                        .Where(d => d.OwnerId.HasValue)
                        .Select(d => d.OwnerId!.Value)
                        .ToList();

                    // Users listed here have a trash setting of their own, so the customer
                    // template is not applied to their trash bin.
                    ICollection<long> customerUserIdsWithTrashSetting =
                        _directoriesRetentionPeriodSettingsRepository.GetUserIdsWithTrashSetting(customerUserIds);

                    foreach (DocumentDirectory directory in
                             directories.Where(d => d.OwnerId.HasValue))
                    {
                        if (customerUserIdsWithTrashSetting.Contains(directory.OwnerId!.Value))
                        {
                            continue;
                        }

                        // Owner type is always User here, with the directory's owner as the owner
                        // id.
                        PublishMessages(setting, directory.OwnerId!.Value, EntityTypes.User, directory.Id);
                    }
                }
            }
        }

        /// <summary>
        /// Example: Weekly retention with Week notification gives an expiration date of now minus 7
        /// days and a notification date of now minus 4 days; the delete message goes out before the
        /// notification message. An unknown retention period throws and leaves Execute, skipping
        /// all remaining settings.
        /// </summary>
        private void PublishMessages(DirectoryRetentionPeriodSetting setting, long ownerId, EntityTypes ownerType,
            long directoryId)
        {
            // convert RetentionPeriod to exact datetime
            DateTime dateTimeUntilExpiration = setting.RetentionPeriod switch
            {
                ClearDirectoryPeriods.Weekly => DateTime.UtcNow.AddDays(-WeekDays),
                ClearDirectoryPeriods.BiWeekly => DateTime.UtcNow.AddDays(-TwoWeekDays),
                ClearDirectoryPeriods.Monthly => DateTime.UtcNow.AddMonths(-1),
                ClearDirectoryPeriods.TwoMonthsly => DateTime.UtcNow.AddMonths(-2),
                ClearDirectoryPeriods.QuarterYearly => DateTime.UtcNow.AddMonths(-3),
                _ => throw new ArgumentOutOfRangeException(nameof(setting.RetentionPeriod),
                    $"Unsupported retention period: {setting.RetentionPeriod}")
            };

            // convert NotificationPeriod to exact datetime
            if (setting.NotificationPeriod == ClearDirectoryNotifyPeriods.Disabled)
            {
                // With notifications disabled only the delete message is published.
                _singleRmqBus.Publish(new DeleteSpecifiedDocumentsDirectoriesMessage
                {
                    DirectoryId = directoryId,
                    ExpirationDate = dateTimeUntilExpiration
                });
                // Returns after the single delete message, so no notification date is computed.
                return;
            }

            // Offsets from the expiration date are 1, 3, 5 and 7 days for Day, Week, TimesAWeek
            // and EveryDay; any other value throws ArgumentOutOfRangeException before anything is
            // published for this setting.
            DateTime notificationDate = setting.NotificationPeriod switch
            {
                ClearDirectoryNotifyPeriods.Day => dateTimeUntilExpiration.AddDays(1),
                ClearDirectoryNotifyPeriods.Week => dateTimeUntilExpiration.AddDays(3),
                ClearDirectoryNotifyPeriods.TimesAWeek => dateTimeUntilExpiration.AddDays(5),
                ClearDirectoryNotifyPeriods.EveryDay => dateTimeUntilExpiration.AddDays(7),
                _ => throw new ArgumentOutOfRangeException(nameof(setting), $"Unsupported notification period: {setting.NotificationPeriod}")
            };

            _singleRmqBus.Publish(new DeleteSpecifiedDocumentsDirectoriesMessage
            {
                DirectoryId = directoryId,
                ExpirationDate = dateTimeUntilExpiration
            });

            // Carries the notification period itself along with the computed date and the owner
            // passed by the caller.
            _singleRmqBus.Publish(new DirectoryExpirationNotificationMessage
            {
                OwnerId = ownerId,
                OwnerType = ownerType,
                DirectoryId = directoryId,
                PeriodUntilExpiration = setting.NotificationPeriod,
                NotificationDate = notificationDate
            });
        }
    }
}
