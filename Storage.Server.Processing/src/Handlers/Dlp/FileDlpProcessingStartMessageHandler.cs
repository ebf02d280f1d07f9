/*
 * Starts a DLP check for a file. Handle drops null messages and non-positive file ids, and maps
 * the Default action to Scan. It takes the directory from the message or from the file info, and
 * the customer from the message or from that directory. The file is enqueued unless SkipEnqueue is
 * set, and then the executor processes the pending queue synchronously on the same thread. Any
 * failure is logged as an error and not rethrown, so the message is not retried by this code.
 */
using Bsa.Msa.Common.Services.MessageHandling;
using Microsoft.Extensions.Logging;
using Storage.Server.Contracts.Dlp;
using Storage.Server.Contracts.Messages;
using Storage.Server.Services.Dlp;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Files;
using Storage.Server.Services.Files.Entities;

namespace Storage.Server.Processing.Handlers.Dlp;

/// <summary>
///     Обработка сообщения запуска DLP-проверки для загруженного файла.
/// </summary>
public sealed class FileDlpProcessingStartMessageHandler :
    IMessageHandler<FileDlpProcessingStartMessage>
{
    private readonly IDirectoryService _directoryService;
    private readonly IFileDlpProcessingExecutor _executor;
    private readonly IFileDlpProcessingService _fileDlpProcessingService;
    private readonly IFileService _fileService;
    private readonly ILogger _logger;

    /// <summary>
    ///     Создает обработчик сообщений запуска DLP-проверки.
    /// </summary>
    /// <param name="fileDlpProcessingService">Сервис DLP-проверки файлов.</param>
    /// <param name="executor">Синхронный исполнитель очереди DLP-проверки.</param>
    /// <param name="directoryService">Сервис директорий.</param>
    /// <param name="fileService">Сервис файлов.</param>
    /// <param name="loggerFactory">Фабрика логгеров.</param>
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
        _logger = loggerFactory.CreateLogger(GetType());
    }

    /// <summary>
    ///     Обрабатывает сообщение запуска DLP-проверки.
    /// </summary>
    /// <param name="message">Сообщение обработки.</param>
    public void Handle(
        FileDlpProcessingStartMessage message)
    {
        // A missing or invalid file id ends the run silently, without logging and without touching
        // the queue.
        if (message == null || message.FileId <= 0)
            return;

        // Only Default is replaced. For example, a message with Default enqueues Scan, and any
        // other action is passed through unchanged.
        var dlpAction = message.Action == DlpScanActions.Default ?
            DlpScanActions.Scan :
            message.Action;

        try
        {
            var directoryId = ResolveDirectoryId(message);
            // A customer id in the message wins. Otherwise it is looked up from the directory,
            // which may leave it null.
            var customerId = message.CustomerId ?? ResolveCustomerId(directoryId);

            // With SkipEnqueue set, nothing new is queued, but the pending queue is still
            // processed below.
            if (!message.SkipEnqueue)
                _fileDlpProcessingService.Enqueue(
                    message.FileId,
                    customerId,
                    dlpAction,
                    message.DocumentId,
                    message.InitiatorUserId);

            // When no executor is provided, the file stays queued and nothing is processed here.
            // No cancellation is possible from this handler.
            _executor?.ProcessPending(CancellationToken.None);
        }
        catch (Exception e)
        {
            _logger.LogError(
                e,
                "Не удалось запланировать DLP-проверку файла {MessageFileId}: {ExMessage}",
                message.FileId,
                e.Message);
        }
    }

    private long? ResolveDirectoryId(
        FileDlpProcessingStartMessage message)
    {
        // The pattern matches only a non-null positive value, so 0 or null falls back to the file
        // lookup.
        if (message.DirectoryId is > 0)
            return message.DirectoryId;

        // Gives null when the file info is not found, which then leads to a null customer.
        return _fileService.GetFileInfo(
            new FileRequest
            {
                Id = message.FileId
            })?.DirectoryId;
    }

    private long? ResolveCustomerId(
        long? directoryId)
    {
        // A null or non-positive directory returns a null customer without calling the directory
        // service.
        if (!directoryId.HasValue || directoryId.Value <= 0)
            return default;

        try
        {
            var directory = _directoryService.GetDirectory(directoryId.Value);
            // A missing directory or one without a customer also gives null.
            return directory?.CustomerId != null ?
                (int?)directory.CustomerId :
                default(long?);
        }
        catch (Exception e)
        {
            // A lookup failure becomes a warning and a null customer, so the file is still
            // enqueued without one.
            _logger.LogWarning(
                "Не удалось определить клиента для директории {DirectoryId}: {ExMessage}",
                directoryId,
                e.Message);

            return default(long?);
        }
    }
}
