using Storage.Server.Contracts.Entities.Email;
using Storage.Server.Services.Emails;

namespace Storage.Server.Services.Impl.Emails.Tasks;

/// <summary>
/// Задача синхронизации папок почтового ящика с сервера в базу (<see cref="EmailTaskType.SyncFolders"/>).
/// Обходит папки <see cref="IEmailMailboxFetchSession.OtherFolders"/> сессии ящика.
/// </summary>
public sealed class EmailSyncFoldersTask : EmailMailboxSyncTask
{
    /// <summary>
    /// Аспект задачи синхронизации папок.
    /// </summary>
    public const string SyncFoldersAspect = "sync-folders";

    /// <summary>
    /// Создаёт задачу без зависимостей — только описание ящика.
    /// </summary>
    public EmailSyncFoldersTask(long userEmailId)
        : this(userEmailId, dependencies: null, session: null)
    {
    }

    /// <summary>
    /// Создаёт задачу.
    /// </summary>
    /// <param name="userEmailId">Идентификатор почтового ящика.</param>
    /// <param name="dependencies">Зависимости задачи.</param>
    /// <param name="session">Сессия ящика.</param>
    public EmailSyncFoldersTask(long userEmailId, EmailTaskDependencies dependencies, EmailSession session)
        : base(EmailTaskType.SyncFolders, userEmailId, dependencies, session)
    {
    }

    /// <summary>
    /// Suspending this task leaves the connection open, unlike the base default this overrides.
    /// </summary>
    protected override bool CloseOnSuspend => false;

    /// <summary>
    /// Only the session's non-root folders are synced; the root is left out.
    /// </summary>
    protected override IEnumerable<EmailFolder> SelectFolders(IEmailMailboxFetchSession session) => session.OtherFolders;
}
