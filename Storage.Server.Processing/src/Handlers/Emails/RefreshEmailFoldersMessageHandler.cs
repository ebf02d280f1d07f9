using Bsa.Msa.Common.Services.MessageHandling;
using Microsoft.Extensions.Logging;
using Storage.Server.Contracts.Emails;
using Storage.Server.Dal.Emails;
using Storage.Server.Services.Emails;

namespace Storage.Server.Processing.Handlers.Emails;

/// <summary>
///     Обработчик сообщения запроса на обновление почтовых папок.
///     Принимает сообщения из очереди <see cref="RefreshEmailFoldersMessage" /> и
///     инкапсулирует всю бизнес-логику запроса синхронизации папок в сервисах.
/// </summary>
public sealed class RefreshEmailFoldersMessageHandler : IMessageHandler<RefreshEmailFoldersMessage>
{
    private readonly IEmailTasksService _emailTasksService;
    private readonly ILogger _logger;
    private readonly IUserEmailRepository _userEmailRepository;


    /// <summary>
    ///     Создает экземпляр <see cref="RefreshEmailFoldersMessageHandler" />.
    /// </summary>
    /// <param name="emailTasksService">Сервис отложенных почтовых задач.</param>
    /// <param name="loggerFactory">Фабрика логгеров.</param>
    /// <param name="userEmailRepository">Репозиторий почтовых ящиков пользователя.</param>
    public RefreshEmailFoldersMessageHandler(IEmailTasksService emailTasksService,
        ILoggerFactory loggerFactory,
        IUserEmailRepository userEmailRepository)
    {
        _logger = loggerFactory.CreateLogger<RefreshEmailFoldersMessageHandler>();
        _emailTasksService = emailTasksService;
        _userEmailRepository = userEmailRepository;
    }


    /// <summary>
    ///     Выполнить запрос на обновление почтовых папок.
    /// </summary>
    /// <param name="message">Сообщение запроса на обновление папок.</param>
    public void Handle(RefreshEmailFoldersMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);

        if (_logger.IsEnabled(LogLevel.Information))
            _logger.LogInformation("RabbitMQ refresh message received: emailId={EmailId}, userId={UserId}",
                message.EmailId,
                message.User?.Id);

        // A positive mailbox id takes priority: only that mailbox is refreshed, and the user in
        // the message is ignored even if one is given.
        if (message.EmailId > 0)
        {
            Request(message.EmailId);
            return;
        }

        // With no mailbox id, a user with a positive id is required. Otherwise the message is
        // dropped with a warning and nothing is queued.
        if (message.User == null || message.User.Id <= 0)
        {
            if (_logger.IsEnabled(LogLevel.Warning))
                _logger.LogWarning("RabbitMQ refresh message ignored: neither mailbox nor user specified");

            return;
        }

        // Each of the user's mailboxes gets its own refresh request. A user with no mailboxes
        // produces no requests and no warning.
        foreach (var userEmail in _userEmailRepository.GetByUserId(message.User.Id))
            Request(userEmail.Id);
    }

    /// <summary>
    /// Queues a mailbox refresh as two separate tasks: first fetching the inbox, then syncing the
    /// folder list.
    /// </summary>
    private void Request(long userEmailId)
    {
        if (_logger.IsEnabled(LogLevel.Information))
            _logger.LogInformation("Request mailbox refresh (fetch inbox + sync folders): {UserEmailId}", userEmailId);

        _emailTasksService.RequestFetchInbox(userEmailId);
        _emailTasksService.RequestSyncFolders(userEmailId);
    }
}
