/*
 * Releases email messages whose snooze has expired, reading expired snooze records in pages of
 * batchSize (default 500). Each page continues after the last row's snooze time and message id.
 * Every message is unsnoozed on its own; a failure is logged and the rest continue.
 */
using Bsa.Msa.Common.Services.Commands;
using Bsa.Msa.Common.Services.MessageHandling.Entities.Ver001;
using Bsa.Msa.Common.Settings;
using Microsoft.Extensions.Logging;
using System;
using Storage.Server.Dal.Emails;
using Storage.Server.Services.Emails;
using System.Collections.Generic;
using Storage.Server.Contracts.Entities.Email;
using Storage.Server.Contracts.Helpers;

namespace Storage.Server.Processing.Commands;

public sealed class ProcessEmailMessageSnoozesCommand : ICommand
{
	public ProcessEmailMessageSnoozesCommand(
		ILoggerFactory loggerFactory, 
		IEmailMessageSnoozeRepository emailMessageSnoozeRepository,
		IEmailMessageSnoozeService emailMessageSnoozeService,
		ISettings settings)
	{
		_logger = loggerFactory.CreateLogger<ProcessEmailMessageSnoozesCommand>();
		_emailMessageSnoozeRepository = emailMessageSnoozeRepository;
		_emailMessageSnoozeService = emailMessageSnoozeService;
		_batchSize = settings.GetAttIntValue("batchSize", 500);
	}

	private readonly ILogger _logger;
	private readonly IEmailMessageSnoozeRepository _emailMessageSnoozeRepository;
	private readonly IEmailMessageSnoozeService _emailMessageSnoozeService;
	private readonly int _batchSize;

	public void Dispose()
	{
	}

	public void Execute()
	{
		_logger.LogInformation("Start ProcessEmailMessageSnoozesCommand");

		var currentId = 0L;
		var currentDateTime = DateTime.MinValue;
		// The cutoff is taken once, so every page uses the same time; snoozes that expire during
		// the run wait for the next execution.
		var time = DateTime.UtcNow;

		List<EmailMessageSnooze> lst;
        do
        {
			// Paging stops when a page comes back shorter than the batch size, so 1200 expired
			// records give pages of 500, 500 and 200.
			lst = _emailMessageSnoozeRepository.GetExpired(time, currentDateTime, currentId, _batchSize);
			if (!lst.FastAny())
				break;

			// The last row's time and id form the cursor for the next page.
			currentDateTime = lst[^1].SnoozeUntilUtc;
			currentId = lst[^1].MessageId;

            foreach (var item in lst)
            {
				try
				{
					_emailMessageSnoozeService.Unsnooze(item.MessageId, null);
				}
                catch(Exception ex)
                {
					_logger.LogError(ex, "Failed to unsnooze message {MessageId}", item.MessageId);
				}

			}
		}
		while (lst.Count == _batchSize);

		_logger.LogInformation("End ProcessEmailMessageSnoozesCommand");
    }
}
