using Storage.Server.Contracts.Entities.Email;
using System.Collections.Generic;

namespace Storage.Server.Services.Emails;

/// <summary>
/// Локальный пакет состояния папок почтового ящика после выборочной синхронизации по UIDVALIDITY.
/// Используется проходами семантической обработки, чтобы не повторять те же Status-запросы.
/// </summary>
public interface IEmailMailboxFetchSession : System.IDisposable
{
    /// <summary>
    /// Folders are split into inbox folders and all other folders.
    /// </summary>
    long UserEmailId { get; }

    IReadOnlyList<EmailFolder> InboxFolders { get; }

    IReadOnlyList<EmailFolder> OtherFolders { get; }

    /// <summary>
    /// Syncs one folder inside this session and reports the outcome as a bool.
    /// </summary>
    bool SyncFolder(EmailFolder folder);
    
    /// <summary>
    /// Call Complete before disposing to mark the session as finished.
    /// </summary>
    void Complete();
}
