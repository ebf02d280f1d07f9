/*
 * Helpers shared by IMAP tasks: the client returned by GetConnectedClient and the path from
 * ResolveImapPath are the inputs OpenForWriteAsync takes, and the folder it returns, open or not,
 * is what CloseQuietlyAsync accepts. Errors are reported differently by step: a missing connection
 * throws, a missing folder or changed UIDVALIDITY comes back as a status, and close failures are
 * only logged.
 */
using MailKit;
using MailKit.Net.Imap;
using Microsoft.Extensions.Logging;
using Storage.Server.Contracts.Emails;
using Storage.Server.Contracts.Entities.Email;
using Storage.Server.Services.Emails;

namespace Storage.Server.Services.Impl.Emails.Tasks;

/// <summary>
/// Общая инфраструктура IMAP-задач процессинга почты: подключение к ящику, обращение к папке, закрытие.
/// </summary>
internal static class EmailTaskImap
{
    /// <summary>
    /// A null session, a status other than Connected, a null client or a client reporting
    /// IsConnected false all throw InvalidOperationException; with a null session the status in the
    /// message is empty.
    /// </summary>
    public static ImapClient GetConnectedClient(EmailSession? session, string taskTitle, long userEmailId)
    {
        var imap = session?.Imap;
        if (imap?.Status != EmailProtocolConnectionStatus.Connected || imap.Client is null || !imap.Client.IsConnected)
        {
            throw new InvalidOperationException(
                $"{taskTitle}: mailbox {userEmailId} has no IMAP connection ({imap?.Status})");
        }

        return imap.Client;
    }

    /// <summary>
    /// Путь папки на IMAP-сервере. Если он не задан, берётся локальный путь, а при его отсутствии — имя папки.
    /// </summary>
    public static string ResolveImapPath(EmailFolder folder)
    {
        ArgumentNullException.ThrowIfNull(folder);
        // Example: a blank Path with LocalPath set returns LocalPath; if both are blank, Name is
        // returned unchecked.
        if (!string.IsNullOrWhiteSpace(folder.Path))
        {
            return folder.Path;
        }

        if (string.IsNullOrWhiteSpace(folder.LocalPath))
        {
            return folder.Name;
        }

        return folder.LocalPath;
    }

    public static async Task<ImapFolderOpenResult> OpenForWriteAsync(
        ImapClient client,
        string imapPath,
        long expectedUidValidity)
    {
        ArgumentNullException.ThrowIfNull(client);
        // Declared outside the try so a FolderNotFoundException from OpenAsync still returns the
        // fetched folder; from GetFolderAsync it stays null. Other exceptions propagate.
        IMailFolder? folder = null;
        try
        {
            folder = await client.GetFolderAsync(imapPath).ConfigureAwait(false);
            await folder.OpenAsync(FolderAccess.ReadWrite).ConfigureAwait(false);
        }
        catch (FolderNotFoundException)
        {
            return new ImapFolderOpenResult(ImapFolderOpenStatus.NotFound, folder);
        }

        // Zero or negative skips the check. Example: expected 5, server reports 7, so
        // UidValidityChanged is returned with the folder still open, and the caller must close it.
        if (expectedUidValidity > 0 && folder.UidValidity != (uint)expectedUidValidity)
        {
            return new ImapFolderOpenResult(ImapFolderOpenStatus.UidValidityChanged, folder);
        }

        return new ImapFolderOpenResult(ImapFolderOpenStatus.Opened, folder);
    }

    public static async Task CloseQuietlyAsync(IMailFolder? imapFolder, ILogger logger, long? taskId, long folderId)
    {
        // Null or already closed folders are skipped; CloseAsync(false) closes without expunging
        // messages flagged as deleted.
        if (imapFolder is null || !imapFolder.IsOpen)
        {
            return;
        }

        try
        {
            await imapFolder.CloseAsync(false).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Email task {TaskId}: failed to close IMAP folder {FolderId}", taskId, folderId);
        }
    }
}
