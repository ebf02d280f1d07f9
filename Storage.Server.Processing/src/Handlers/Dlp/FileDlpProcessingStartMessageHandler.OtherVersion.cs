/*
 * Schedules a DLP check for one file from an incoming message. Invalid messages are dropped, and
 * an action of None is treated as Scan. The handler then resolves the directory, from the message
 * or from the file's info, and the customer, from the message or from that directory. It enqueues
 * the request unless SkipEnqueue is set, then has the executor process pending items on the same
 * call. Failures are logged and never rethrown.
 */
using Bsa.Msa.Common.Services.MessageHandling;
using Microsoft.Extensions.Logging;
using Storage.Server.Contracts.Dlp;
using Storage.Server.Contracts.Messages;
using Storage.Server.Services.Dlp;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Files;
using Storage.Server.Services.Files.Entities;
using System;
using System.Threading;

namespace Storage.Server.Processing.Handlers.Dlp
{
    /// <summary>
    /// Принимает FileDlpProcessingStartMessage и планирует DLP-проверку файла.
    /// </summary>
    public sealed class FileDlpProcessingStartMessageHandler : IMessageHandler<FileDlpProcessingStartMessage>
    {
        private readonly IFileDlpProcessingService _fileDlpProcessingService;
        /// <summary>
        /// The executor may be absent; it is called through the null-conditional, so with no
        /// executor the handler only enqueues.
        /// </summary>
        private readonly IFileDlpProcessingExecutor _executor;
        private readonly IDirectoryService _directoryService;
        private readonly IFileService _fileService;
        private readonly ILogger _logger;

        public FileDlpProcessingStartMessageHandler(
            IFileDlpProcessingService fileDlpProcessingService,
            IFileDlpProcessingExecutor executor,
            IDirectoryService directoryService,
            IFileService fileService,
            ILoggerFactory loggerFactory)
        {
            _fileDlpProcessingService = fileDlpProcessingService;
            _executor = executor;
            _directoryService = directoryService;
            _fileService = fileService;
            // The logger category comes from the runtime type.
            _logger = loggerFactory.CreateLogger(GetType());
        }

        public void Handle(FileDlpProcessingStartMessage message)
        {
            // A null message, or a FileId of 0 or below, is ignored without logging.
            if (message is null || message.FileId <= 0)
            {
                return;
            }

            // A message with Action None enqueues Scan; any other value is passed through
            // unchanged.
            var action = message.Action == DlpScanActions.None ? DlpScanActions.Scan : message.Action;

            try
            {
                // The directory is resolved even when the message already has a CustomerId, so the
                // file lookup may still run in that case.
                var directoryId = ResolveDirectoryId(message);
                var customerId = message.CustomerId ?? ResolveCustomerId(directoryId);

                // With SkipEnqueue set, nothing new is queued and only the executor run below
                // happens.
                if (!message.SkipEnqueue)
                {
                    _fileDlpProcessingService.Enqueue(
                        message.FileId,
                        customerId,
                        action,
                        message.DocumentId,
                        message.InitiatorUserId);
                }

                // Pending items are processed synchronously on this call, and they cannot be
                // cancelled from here.
                _executor?.ProcessPending(CancellationToken.None);
            }
            catch (Exception ex)
            {
                // The error is logged with the file id, and the handler returns normally.
                _logger.LogError(ex, "Не удалось запланировать DLP-проверку файла {MessageFileId}: {ExMessage}", message.FileId, ex.Message);
            }
        }

        private long? ResolveDirectoryId(FileDlpProcessingStartMessage message)
        {
            // The pattern fails for null and for 0 or negative values, so a DirectoryId of 0 falls
            // back to the file lookup.
            if (message.DirectoryId is > 0)
            {
                return message.DirectoryId;
            }

            // If the file info is not found, the result is null and no customer can be derived
            // from the directory.
            var fileInfo = _fileService.GetFileInfo(new FileRequest { Id = message.FileId });

            return fileInfo?.DirectoryId;
        }

        private long? ResolveCustomerId(long? directoryId)
        {
            // Null or non-positive ids give a null customer, and Enqueue then receives null.
            if (directoryId is null or <= 0)
            {
                return null;
            }

            // A directory lookup failure is turned into a null customer here, so it does not abort
            // the enqueue.
            try
            {
                return _directoryService.GetDirectory(directoryId.Value)?.CustomerId;
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, not the exception object, at warning
                // level.
                _logger.LogWarning("Не удалось определить клиента для директории {DirectoryId}: {ExMessage}", directoryId, ex.Message);

                return null;
            }
        }
    }
}
