/*
 * E-mail task kinds: send, move, clean, delete, inbox fetch, folder sync and folder deletion, with
 * None as 0.
 */
namespace Storage.Server.Services.Impl.Emails.Tasks;

public enum EmailTaskType
{
    None = 0,
    SendEmail = 1,
    Move = 2,
    Clean = 3,
    Delete = 4,
    FetchInbox = 5,
    SyncFolders = 6,
    DeleteFolder = 7
}
