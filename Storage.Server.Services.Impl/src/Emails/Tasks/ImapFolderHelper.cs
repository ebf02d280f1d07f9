/*
 * Bundles an ImapFolderOpenStatus with either the opened folder or a long-to-long UID map, each
 * nullable.
 */
using System.Collections.Generic;
using MailKit;

namespace Storage.Server.Services.Impl.Emails.Tasks;

#nullable enable

internal readonly record struct ImapFolderOpenResult(
    ImapFolderOpenStatus Status,
    IMailFolder? Folder);

internal readonly record struct ImapMoveResult(
    ImapFolderOpenStatus Status,
    IReadOnlyDictionary<long, long>? UidMap);
