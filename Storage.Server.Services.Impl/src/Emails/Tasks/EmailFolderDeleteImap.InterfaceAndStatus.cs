/*
 * IMAP operations for folder deletion: moving UIDs from a source path with an expected UID
 * validity to a trash path, and deleting a folder, plus the possible outcomes of opening a folder.
 */
using MailKit.Net.Imap;

namespace Storage.Server.Services.Impl.Emails.Tasks;

internal interface IEmailFolderDeleteImap
{
    Task<ImapMoveResult> MoveToTrashAsync(string sourcePath, long sourceUidValidity, string trashPath,
        IReadOnlyCollection<long> uids);

    Task DeleteFolderAsync(string path);
}

internal enum ImapFolderOpenStatus
{
    Opened,
    NotFound,
    UidValidityChanged,
    TargetNotFound
}
