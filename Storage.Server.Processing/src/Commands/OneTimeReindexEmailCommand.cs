/*
 * Rebuilds the email search index once: a stored setting under a fixed key marks completion, and
 * an in-memory flag stops repeats on the same instance. Execute recreates the index with up to
 * three attempts, publishes one ReindexEmailMessage, and only then saves the setting, so a failure
 * before the save lets a later run try again.
 */
using Bsa.Msa.Common.Services.Commands;
using Bsa.Msa.Common.Services.MessageHandling.Entities.Ver001;
using Bsa.Msa.Common.Settings;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Microsoft.Extensions.Logging;
using Storage.Server.Common;
using Storage.Server.Contracts.Contacts;
using Storage.Server.Dal.Messages;
using Storage.Server.Services.Impl.Contacts;

namespace Storage.Server.Processing.Commands
{
    // ReSharper disable once UnusedType.Global
    // Searched by reflection
    public sealed class OneTimeReindexEmailCommand : ICommand
    {
        /// <summary>
        /// Used only to check whether the completion key exists; writing the key goes through
        /// _messageSettingsRepository.
        /// </summary>
        private readonly IMessageSettingsService _messageSettingsService;
        private readonly ILogger _logger;
        private readonly IMessageSettingsRepository _messageSettingsRepository;
        private readonly ISearchEmailService _searchEmailService;
        private readonly IBusManager _busManager;

        /// <summary>
        /// Set once the reindex message is published; later Execute calls on this instance return
        /// at once.
        /// </summary>
        private bool _isDone;

        public OneTimeReindexEmailCommand(IMessageSettingsService messageSettingsService, ILoggerFactory loggerFactory,
            IMessageSettingsRepository messageSettingsRepository, ISearchEmailService searchEmailService, ISingleRmqBus bus)
        {
            _messageSettingsService = messageSettingsService;
            _logger = loggerFactory.CreateLogger<OneTimeReindexEmailCommand>();
            _messageSettingsRepository = messageSettingsRepository;
            _searchEmailService = searchEmailService;
            _busManager = bus;
        }

        public void Dispose()
        {
        }

        public void Execute()
        {
            if (_isDone)
            {
                return;
            }

            _logger.LogInformation("Start command");
            const string messageKey = "Single.Reindex.Email";
            // Any stored value under this key means an earlier run finished, so nothing is dropped
            // or published.
            if (_messageSettingsService.GetByKey(messageKey) != null)
            {
                return;
            }

            Exception? e = null;
            // Example: if the first attempt throws and the second succeeds, e is reset to null and
            // the loop breaks; if all three throw, e keeps the third exception.
            for (int i = 0; i < 3; i++)
            {
                try
                {
                    if (_logger.IsEnabled(LogLevel.Information))
                    {
                        _logger.LogInformation("try drop index");
                    }

                    _searchEmailService.DropAndCreate();
                    Thread.Sleep(5000);
                    if (_logger.IsEnabled(LogLevel.Information))
                    {
                        _logger.LogInformation("index dropped");
                    }

                    e = null;
                    break;
                }
                catch (Exception exception)
                {
                    e = exception;
                    _logger.LogWarning("{Exception}", exception);
                }
            }

            // Reached with e set only when all three attempts failed; nothing is published and no
            // flag is saved.
            if (e != null)
            {
                throw e;
            }

            try
            {
                // If Publish throws, neither _isDone nor the stored setting is set, so the next
                // call starts again from the index rebuild.
                _busManager.Publish(new ReindexEmailMessage { DropOld = false, Source = nameof(OneTimeReindexEmailCommand) });

                _isDone = true;

                if (_logger.IsEnabled(LogLevel.Information))
                {
                    _logger.LogInformation("End send reindex");
                }

                _messageSettingsRepository.Save(new MessageSettingsData
                {
                    Key = messageKey,
                    Lang = string.Empty,
                    Value = "true"
                });

                if (_logger.IsEnabled(LogLevel.Information))
                {
                    _logger.LogInformation("Flag set {SingleReindexEmail}", messageKey);
                }
            }
            catch (Exception ex)
            {
                // Logs and rethrows, so the caller still sees failures from publishing or saving.
                _logger.LogError(ex, "{EMessage}", ex.Message);
                throw;
            }

            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation("End command");
            }
        }
    }
}
