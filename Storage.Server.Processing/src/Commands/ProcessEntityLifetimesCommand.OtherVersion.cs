/*
 * Handles expired entity lifetimes in pages: each page of records expired as of a time fixed at
 * the start is passed one by one to the expirable entity service. The last record's Id is the
 * cursor for the next page, and a page shorter than _batchSize ends the run.
 */
using Bsa.Msa.Common.Services.Commands;
using Bsa.Msa.Common.Services.MessageHandling.Entities.Ver001;
using Bsa.Msa.Common.Settings;
using Microsoft.Extensions.Logging;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Core;
using Storage.Server.Services;

namespace Storage.Server.Processing.Commands
{
    // ReSharper disable once UnusedType.Global
    //it is used via reflection
    public sealed class ProcessEntityLifetimesCommand : ICommand
    {
        private readonly ILogger _logger;
        private readonly IExpirableEntityService _expirableEntityService;
        private readonly IEntityLifetimeRepository _entityLifetimeRepository;
        private readonly int _batchSize;

        public ProcessEntityLifetimesCommand(ILoggerFactory loggerFactory,
            IExpirableEntityService expirableEntityService,
            IEntityLifetimeRepository entityLifetimeRepository,
            ISettings settings)
        {
            _logger = loggerFactory.CreateLogger<ProcessEntityLifetimesCommand>();
            _expirableEntityService = expirableEntityService;
            _entityLifetimeRepository = entityLifetimeRepository;
            // From the batchSize setting, default 500.
            _batchSize = MessageHandlerSettingsHelper.GetAttIntValue(settings, "batchSize", 500);
        }

        public void Dispose()
        {
        }

        public void Execute()
        {
            _logger.LogInformation("Start ProcessEntityLifetimesCommand");

            long lastId = 0;
            // Read once so every page uses the same cutoff.
            DateTime date = DateTime.UtcNow;
            List<EntityLifetime> expiredEntities;

            do
            {
                expiredEntities = _entityLifetimeRepository.GetExpired(date, lastId, _batchSize);

                // Reached on the first call when nothing is expired, or after a page that was
                // exactly full.
                if (!expiredEntities.FastAny())
                {
                    _logger.LogInformation("No more expired entities");

                    break;
                }

                // use it as an index in pagination
                lastId = expiredEntities[^1].Id;

                foreach (EntityLifetime entityLifetime in expiredEntities)
                {
                    // Not wrapped in try/catch: an exception here leaves Execute, so the remaining
                    // entities in this and later pages are not processed in this run.
                    _expirableEntityService.ProcessExpired(entityLifetime);
                }
            }
            while (expiredEntities.Count == _batchSize); //when count less batch size it is last page

            _logger.LogInformation("End ProcessEntityLifetimesCommand");
        }
    }
}
