/*
 * Rebuilds the email search index once. The run is skipped when an in-memory flag or a stored
 * settings key already marks it done. Otherwise it drops and recreates the index with up to three
 * attempts, publishes a reindex message, and saves the key so later executions skip the work.
 */
using Bsa.Msa.Common.Services.Commands;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Microsoft.Extensions.Logging;
using Storage.Server.Common;
using Storage.Server.Contracts.Contacts;
using Storage.Server.Dal.Messages;
using Storage.Server.Services.Impl.Contacts;
using System;
using System.Threading;

namespace Storage.Server.Processing.Commands;

public sealed class OneTimeReindexEmailCommand : ICommand
{
	public OneTimeReindexEmailCommand(
        IMessageSettingsService messageSettingsService,
            ILoggerFactory loggerFactory,
			IMessageSettingsRepository messageSettingsRepository,
			ISearchEmailService searchEmailService,
			ISingleRmqBus bus)
    {
        _messageSettingsService = messageSettingsService;
        _logger = loggerFactory.CreateLogger<OneTimeReindexEmailCommand>();
        _messageSettingsRepository = messageSettingsRepository;
        _searchEmailService = searchEmailService;            
        _busManager = bus;            
    }

    /// <summary>
    /// Only lasts as long as this instance; the persistent guard is the settings key.
    /// </summary>
    private bool _isDone;
	
	private readonly IMessageSettingsService _messageSettingsService;
	private readonly ILogger _logger;
	private readonly IMessageSettingsRepository _messageSettingsRepository;
	private readonly ISearchEmailService _searchEmailService;
	private readonly IBusManager _busManager;

	public void Dispose()
	{
	}

	public void Execute()
	{
		if (_isDone)
			return;

		_logger.LogInformation("Start command");
		
		var key = "Single.Reindex.Email";
		
		// Any stored record under the key counts as done, whatever its value.
		if (_messageSettingsService.GetByKey(key) != null)
		{
			// single reindex already launched
			return;
		}

		Exception lastException = null;
		// After a success lastException is cleared and the loop breaks; after three failures the
		// last exception is thrown and nothing is published.
		for(var i = 0; i< 3; ++i)
        {
            try
            {
                if(_logger.IsEnabled(LogLevel.Information))
                    _logger.LogInformation("try drop index");
                _searchEmailService.DropAndCreate();
                // A successful recreate is followed by a five-second pause before the message is
                // published.
                Thread.Sleep(5000);
                if(_logger.IsEnabled(LogLevel.Information))
                    _logger.LogInformation("index dropped");
                lastException = null;
                break;
            }
            catch(Exception ex)
            {
                lastException = ex;
                _logger.LogWarning("{Exception}", ex);
            }
        }

        if (lastException != null)
            throw lastException;

		try
		{
			_busManager.Publish(new ReindexEmailMessage { DropOld = false/* drop already performed */, Source = "OneTimeReindexEmailCommand" });
            // Set right after publishing and before the key is saved, so if the save throws, this
            // instance still won't publish again, even though the exception propagates.
            _isDone = true;
			if(_logger.IsEnabled(LogLevel.Information)) _logger.LogInformation("End send reindex");

            _messageSettingsRepository.Save(new MessageSettingsData
			{
				Key = key, 
				Lang = string.Empty,                    
				Value = "true"
			});
			
			if(_logger.IsEnabled(LogLevel.Information)) _logger.LogInformation("Flag set {SingleReindexEmail}", key);
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "{EMessage}", ex.Message);
			
			throw;
		}
		
		if(_logger.IsEnabled(LogLevel.Information)) _logger.LogInformation("End command");
	}
}
