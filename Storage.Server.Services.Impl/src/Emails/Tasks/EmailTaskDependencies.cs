using Microsoft.Extensions.Logging;
using Storage.Server.Dal.Emails;
using Storage.Server.Services.Emails;
using Storage.Server.Services.Locks;

namespace Storage.Server.Services.Impl.Emails.Tasks;

/// <summary>
/// Зависимости почтовых задач.
/// </summary>
public sealed class EmailTaskDependencies
{
    public EmailTaskDependencies(
        IEmailFetchService fetchService,
        ILockService lockService,
        EmailTasksOptions options,
        ILogger logger,
        IEmailTasksMapRepository emailTasksMapRepository,
        EmailSendingDependencies? sending = null)
    {
        FetchService = fetchService;
        LockService = lockService;
        Options = options;
        Logger = logger;
        EmailTasksMapRepository = emailTasksMapRepository;
        // Optional: tasks that do not send mail are built without it.
        Sending = sending;
    }

    /// <summary>
    /// Сервис загрузки писем.
    /// </summary>
    public IEmailFetchService FetchService { get; }

    /// <summary>
    /// Зависимости отправки писем.
    /// </summary>
    public EmailSendingDependencies? Sending { get; }

    /// <summary>
    /// Сервис блокировок.
    /// </summary>
    public ILockService LockService { get; }

    /// <summary>
    /// Параметры почтовых задач.
    /// </summary>
    public EmailTasksOptions Options { get; }

    /// <summary>
    /// Shared by all tasks built with these dependencies.
    /// </summary>
    public ILogger Logger { get; }

    /// <summary>
    /// Карта почтовых задач.
    /// </summary>
    public IEmailTasksMapRepository EmailTasksMapRepository { get; }
}
