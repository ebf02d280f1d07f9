/*
 * Carries out the IMAP side of deleting a folder tree through MailKit. It moves a batch of
 * messages by UID into a trash folder and returns a map from old to new UIDs, and it deletes a
 * folder on the server. Each call gets a connected client from the session accessor at call time.
 * MoveToTrashAsync passes the source folder it opened to CloseQuietlyAsync in a finally block, so
 * this also runs on early returns and exceptions.
 */
namespace Storage.Server.Services.Impl.Emails.Tasks;

using System.Collections.Generic;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using Microsoft.Extensions.Logging;

// The IMAP operations the DeleteFolder task needs, behind an interface so the task can
// be tested without a real IMAP server (IEmailFolderDeleteImap, declared in EmailFolderDeleteImap.InterfaceAndStatus.cs).

// Production implementation of IEmailFolderDeleteImap: plain IMAP via MailKit
// (UID MOVE with the COPYUID mapping, folder DELETE).
internal sealed class EmailFolderDeleteImap : IEmailFolderDeleteImap
{
    /// <summary>
    /// Returned whenever no UID can be rebound. The task then purges every requested message
    /// locally as lost.
    /// </summary>
    private static readonly IReadOnlyDictionary<long, long> EmptyMap = new Dictionary<long, long>();

    /// <summary>
    /// Invoked once per operation rather than stored as a session, so each call uses the task's
    /// Session as it is at that moment.
    /// </summary>
    private readonly Func<EmailSession> _sessionAccessor;
    private readonly ILogger _logger;
    private readonly string _taskTitle;
    private readonly long _userEmailId;
    private readonly long? _taskId;

    public EmailFolderDeleteImap(Func<EmailSession> sessionAccessor, ILogger logger, long userEmailId, long? taskId)
    {
        _sessionAccessor = sessionAccessor ?? throw new ArgumentNullException(nameof(sessionAccessor));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _userEmailId = userEmailId;
        _taskId = taskId;
        _taskTitle = $"Delete folder task {taskId}";
    }

    public async Task<ImapMoveResult> MoveToTrashAsync(string sourcePath, long sourceUidValidity, string trashPath, IReadOnlyCollection<long> uids)
    {
        ArgumentNullException.ThrowIfNull(uids);

        var client = EmailTaskImap.GetConnectedClient(_sessionAccessor(), _taskTitle, _userEmailId);
        IMailFolder? source = null;
        try
        {
            var opened = await EmailTaskImap.OpenForWriteAsync(client, sourcePath, sourceUidValidity).ConfigureAwait(false);
            source = opened.Folder;
            // If the source folder no longer exists, nothing is moved and the empty map is
            // returned with NotFound.
            if (opened.Status == ImapFolderOpenStatus.NotFound)
            {
                return new ImapMoveResult(opened.Status, EmptyMap);
            }

            IMailFolder trash;
            try
            {
                // A missing trash folder becomes TargetNotFound, which the task records as a
                // permanent failure and rolls back.
                trash = await client.GetFolderAsync(trashPath).ConfigureAwait(false);
            }
            catch (FolderNotFoundException)
            {
                return new ImapMoveResult(ImapFolderOpenStatus.TargetNotFound, EmptyMap);
            }

            IList<UniqueId> ids;
            if (opened.Status == ImapFolderOpenStatus.UidValidityChanged)
            {
                // New UIDVALIDITY: the UIDs stored in the database no longer exist.
                // Move every message of the folder.
                ids = await source.SearchAsync(SearchQuery.All).ConfigureAwait(false);
            }
            else
            {
                // IMAP UIDs are 32-bit, so values outside 1..uint.MaxValue are dropped. For
                // example, 0 or 5000000000 is skipped, and that message ends up with no new UID.
                ids = uids.Where(x => x > 0 && x <= uint.MaxValue).Select(x => new UniqueId((uint)x)).ToList();
            }

            if (ids.Count == 0)
            {
                return new ImapMoveResult(opened.Status, EmptyMap);
            }

            var uidMap = await source.MoveToAsync(ids, trash).ConfigureAwait(false);
            // Only the Opened status trusts the mapping. After a UIDVALIDITY change the map keys
            // are fresh UIDs that match nothing stored in the database.
            if (opened.Status != ImapFolderOpenStatus.Opened || uidMap == null)
            {
                // No usable COPYUID mapping: nothing can be rebound to the new IDs locally.
                return new ImapMoveResult(opened.Status, EmptyMap);
            }
            return new ImapMoveResult(
                opened.Status, 
                uidMap.ToDictionary(pair => (long)pair.Key.Id, pair => (long)pair.Value.Id));
        }
        finally
        {
            await EmailTaskImap.CloseQuietlyAsync(source, _logger, _taskId, 0).ConfigureAwait(false);
        }
    }
    
    public async Task DeleteFolderAsync(string path)
    {
        // No FolderNotFoundException handling covers the client lookup itself; only
        // GetFolderAsync, unsubscribe and delete fall under the catch below.
        var client = EmailTaskImap.GetConnectedClient(_sessionAccessor(), _taskTitle, _userEmailId);
        try
        {
            var folder = await client.GetFolderAsync(path).ConfigureAwait(false);
            if (folder.IsSubscribed)
            {
                await folder.UnsubscribeAsync().ConfigureAwait(false);
            }
            await folder.DeleteAsync().ConfigureAwait(false);
        }
        catch (FolderNotFoundException)
        {
            // Already removed on the server, the goal is reached.
            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation("{Task}: IMAP folder '{Path}' not found, treated as deleted", _taskTitle, path);
            }
        }
    }
}
