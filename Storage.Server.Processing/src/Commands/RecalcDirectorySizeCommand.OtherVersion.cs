using Bsa.Msa.Common.Services.Commands;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Microsoft.Extensions.Logging;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Messages;
using Storage.Server.Dal.Files;

namespace Storage.Server.Processing.Commands
{
    // ReSharper disable once UnusedType.Global
    //it is used via reflection
	public sealed class RecalcDirectorySizeCommand : ICommand
	{
		private readonly IDocumentDirectoryRepository _documentDirectoryRepository;
        private readonly IBusManager _bus;
		
		private ILogger _logger;

		public RecalcDirectorySizeCommand(
			IDocumentDirectoryRepository documentDirectoryRepository,
			ISingleRmqBus bus, 
			ILoggerFactory loggerFactory)
		{
            _bus = bus;
            _documentDirectoryRepository = documentDirectoryRepository;
			_logger = loggerFactory.CreateLogger(this.GetType());
        }

		/// <summary>
		/// Queues a size recount for every directory whose size is null, in pages of 1000.
		/// </summary>
		public void Execute()
		{
			const int take = 1000;
			int skip = 0;

			List<long> ids;
			List<long> pending = new List<long>();
			do
			{
				// Skip advances by a full page each time; messages are published only after all pages
				// are read, so recounts triggered here cannot shrink the set while the offset moves.
				ids = _documentDirectoryRepository.GetAllNullSize( take, skip);

				if (ids.FastAny())
				{
					if (_logger.IsEnabled(LogLevel.Information))
						_logger.LogInformation("{IdsCount} directories with null Size. Send to recalculate", ids.Count);

					pending.AddRange(ids);
				}

				skip += take;
			}
			while (ids.FastAny());

			foreach (long id in pending)
			{
				_bus.Publish(new RecalcDirectorySizeMessage { DirectoryId = id });
			}
		}

        public void Dispose()
        {
        }
    }
}
