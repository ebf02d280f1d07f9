/*
 * Handles expired entity lifetimes in pages of batchSize (default 500). It uses a single id cursor
 * and a cutoff time fixed at the start, and passes each record to the expirable entity service.
 */
using Bsa.Msa.Common.Services.Commands;
using Bsa.Msa.Common.Services.MessageHandling.Entities.Ver001;
using Bsa.Msa.Common.Settings;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using Storage.Server.Dal.Core;
using Storage.Server.Services;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;

namespace Storage.Server.Processing.Commands;

public sealed class ProcessEntityLifetimesCommand : ICommand
{
	public ProcessEntityLifetimesCommand(
		ILoggerFactory loggerFactory, 
		IExpirableEntityService expirableEntityService,
		IEntityLifetimeRepository entityLifetimeRepository,
		ISettings settings)
	{
		_logger = loggerFactory.CreateLogger<ProcessEntityLifetimesCommand>();
		_expirableEntityService = expirableEntityService;
		_entityLifetimeRepository = entityLifetimeRepository;
		_batchSize = settings.GetAttIntValue("batchSize", 500);
	}

	private readonly ILogger _logger;
	private readonly IExpirableEntityService _expirableEntityService;
	private readonly IEntityLifetimeRepository _entityLifetimeRepository;
	private readonly int _batchSize;

	public void Dispose()
	{
	}

	public void Execute()
	{
		_logger.LogInformation("Start ProcessEntityLifetimesCommand");

		var currentId = 0L;
        var time = DateTime.UtcNow;

        List<EntityLifetime> lst;
        do
        {
            // Each page starts after the last id seen; a page shorter than _batchSize ends the
            // loop. For example, 1001 records with batch 500 give pages of 500, 500 and 1.
            lst = _entityLifetimeRepository.GetExpired(time, currentId, _batchSize);
            if (!lst.FastAny())
            {
                _logger.LogInformation("No more expired entities");
                break;
            }

            currentId = lst[^1].Id;

            // There is no per-item catch, so an exception on one entity ends Execute and leaves
            // the rest for a later run.
            foreach (var entityLifetime in lst)
                _expirableEntityService.ProcessExpired(entityLifetime);
        }
		while (lst.Count == _batchSize);

        _logger.LogInformation("End ProcessEntityLifetimesCommand");
    }
}
