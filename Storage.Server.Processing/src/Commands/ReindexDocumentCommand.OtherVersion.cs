/*
 * Queues search indexing for documents whose ids fall in a configured range, loading them in
 * groups from the repository and publishing one IndexingDocumentMessage per document whose Size is
 * greater than 2.
 */
using Bsa.Msa.Common.Services.Commands;
using Bsa.Msa.Common.Services.MessageHandling.Entities.Ver001;
using Bsa.Msa.Common.Settings;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Microsoft.Extensions.Logging;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Messages;
using Storage.Server.Dal.Files;

namespace Storage.Server.Processing.Commands
{
    // ReSharper disable once UnusedType.Global
    //it is used via reflection
	public sealed class ReindexDocumentCommand : ICommand
	{
        private readonly IBusManager _busManager;
		private readonly IDocumentRepository _documentRepository;
		private readonly ILogger _logger;
        
		private readonly int _from;
		/// <summary>
		/// Range bounds from the from and to settings, defaulting to 1 and 10000; _to itself is
		/// excluded.
		/// </summary>
		private readonly int _to;
		/// <summary>
		/// Always 0, so every id above zero in the range is added.
		/// </summary>
		private readonly int _last;

		public ReindexDocumentCommand(ISettings settings, IBusManager busManager,IDocumentRepository documentRepository, ILoggerFactory loggerFactory)
		{
			ArgumentNullException.ThrowIfNull(settings);
			_busManager = busManager;
			_last = 0;
			_documentRepository = documentRepository;
			
			_from = MessageHandlerSettingsHelper.GetAttIntValue(settings, "from", 1);
            _to = MessageHandlerSettingsHelper.GetAttIntValue(settings, "to", 10000);
			_logger = loggerFactory.CreateLogger<ReindexDocumentCommand>();
		}

        public void Dispose()
        {
        }

        public void Execute()
		{
			List<long> list = new List<long>(100);
			for (int i = _from; i < _to; i++)
			{
				if(_last < i)
					list.Add(i);
				// Flushes once the buffer holds 101 ids; with the defaults, ids 1 to 9999 make 99
				// full flushes and the final Send gets an empty list.
				if (list.Count > 100)
				{
					if (_logger.IsEnabled(LogLevel.Information))
						_logger.LogInformation("Send {ListCount}", list.Count);
					
					Send(list);
				}
			}

			Send(list);
		}

		private void Send(List<long> list)
		{
			if (!list.FastAny())
				return;
			var docs = _documentRepository.GetShort(list);
			foreach (var doc in docs)
			{
				if(doc.Size > 2)
					_busManager.Publish(new IndexingDocumentMessage { DocumentId = doc.Id });
			}
			// Clearing the caller's list here is what resets the buffer between flushes.
			list.Clear();
		}
	}
}
