/*
 * Reads and changes the IMAP access control list of a mail folder on behalf of a user. Get and Set
 * first check the user's rights on the folder through the folder service (Read for Get, All for
 * Set). A folder without a path is treated as local and has no ACL; otherwise Build or Apply runs
 * against the IMAP folder through the service's Execute. Build asks for the caller's own rights
 * and lists every entry only when those include 'a'. Apply removes or replaces one identifier's
 * rights and then rebuilds the list, so a write returns the server's state after the change.
 */
using System.Text.RegularExpressions;
using MailKit;
using MailKit.Net.Imap;
using Microsoft.Extensions.Logging;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Common.Extensions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Emails;
using Storage.Server.Contracts.Entities.Email;
using Storage.Server.Contracts.Models;
using Storage.Server.Services.Emails;

namespace Storage.Server.Services.Impl.Emails;

/// <summary>
/// Реализация прав доступа папки через IMAP ACL (RFC 4314).
/// </summary>
public sealed class EmailFolderAclService(
    IEmailFolderService emailFolderService,
    ILogger<EmailFolderAclService> logger) : IEmailFolderAclService
{
    /// <summary>
    /// Набор прав IMAP ACL из RFC 4314.
    /// l -- lookup, r -- read, s -- keep seen, w -- write flags,
    /// i -- insert, p -- post, k -- create, x -- delete folder,
    /// t -- delete messages, e -- expunge, a -- administer (управление ACL).
    /// </summary>
    internal const string StandardRights = "lrswipkxtea";

    /// <summary>
    /// Accepts letters and digits only, or an empty string, which Set treats as a request to remove
    /// the identifier. Set trims outer whitespace before this check, but inner spaces such as "lr
    /// s" still fail.
    /// </summary>
    private static readonly Regex RightsRegex =
        new("^[a-zA-Z0-9]*$", RegexOptions.Compiled);

    /// <summary>
    /// If Execute yields null instead of a list, the caller gets the unsupported result rather than
    /// an error.
    /// </summary>
    public FolderAccessControlList Get(long folderId, User user)
    {
        ArgumentNullException.ThrowIfNull(user);

        var folder = emailFolderService.CheckRights(folderId, user, AccessType.Read);
        if (IsLocal(folder))
        {
            return Unsupported(folderId);
        }

        return emailFolderService.Execute(
                   imapFolder => Build(imapFolder, folderId),
                   user,
                   folderId)
               ?? Unsupported(folderId);
    }

    /// <summary>
    /// Input is validated before any folder lookup or IMAP work, so malformed requests fail with
    /// BadRequest without touching the server. Null rights become an empty string.
    /// </summary>
    public FolderAccessControlList Set(long folderId, string identifier, string rights, User user)
    {
        ArgumentNullException.ThrowIfNull(user);

        if (string.IsNullOrWhiteSpace(identifier))
        {
            throw new ApiException(ApiStatusCode.BadRequest, "Identifier can not be empty");
        }

        var normalized = (rights ?? string.Empty).Trim();
        if (!RightsRegex.IsMatch(normalized))
        {
            throw new ApiException(ApiStatusCode.BadRequest, "Rights contain invalid characters");
        }

        // Trimming happens only after the blank check, so " bob " is stored as "bob" and "   " is
        // rejected earlier.
        identifier = identifier.Trim();

        // Writing requires AccessType.All, while reading only needs Read.
        var folder = emailFolderService.CheckRights(folderId, user, AccessType.All);
        if (IsLocal(folder))
        {
            throw new ApiException(ApiStatusCode.BadRequest, "Папка не поддерживает права доступа");
        }

        var outcome = emailFolderService.Execute(
            imapFolder => Apply(imapFolder, folderId, identifier, normalized),
            user,
            folderId);

        // A null outcome means Execute produced no result at all, as distinct from Apply reporting
        // an error.
        if (outcome is null)
        {
            throw new ApiException(ApiStatusCode.BadRequest, "Не удалось изменить права доступа");
        }

        if (outcome.Error is not null)
        {
            throw new ApiException(ApiStatusCode.BadRequest, outcome.Error);
        }

        logger.LogInformation(
            "Folder {FolderId}: rights '{Rights}' for '{Identifier}' saved by user {UserId}",
            folderId,
            normalized,
            identifier,
            user.Id);

        // This is the list rebuilt after the change, not an echo of the request.
        return outcome.List;
    }

    /// <summary>
    /// A null folder or one without a Path has nothing on the IMAP server to query.
    /// </summary>
    private static bool IsLocal(EmailFolder? folder) => folder is null || string.IsNullOrEmpty(folder.Path);

    /// <summary>
    /// Get uses this shape for local folders and for servers without ACL support. It offers the
    /// standard rights but has no entries and no MyRights.
    /// </summary>
    private static FolderAccessControlList Unsupported(long folderId) =>
        new()
        {
            FolderId = folderId,
            Supported = false,
            AvailableRights = StandardRights
        };

    /// <summary>
    /// Not-supported and server-rejection errors become an Error message, which Set turns into
    /// BadRequest. Any other exception propagates unchanged.
    /// </summary>
    private SetOutcome Apply(IMailFolder imapFolder, long folderId, string identifier, string rights)
    {
        try
        {
            // Empty rights remove the identifier's entry instead of setting an empty rights set.
            if (rights.Length == 0)
            {
                imapFolder.RemoveAccess(identifier);
            }
            else
            {
                // Each character of the string is one right, so "lr" grants lookup and read only.
                imapFolder.SetAccessRights(identifier, new MailKit.AccessRights(rights));
            }

            return new SetOutcome { List = Build(imapFolder, folderId) };
        }
        catch (NotSupportedException)
        {
            return new SetOutcome { Error = "Сервер не поддерживает IMAP ACL" };
        }
        catch (ImapCommandException ex)
        {
            // Only server rejections are logged here; the not-supported case returns silently.
            logger.LogWarning("Folder {FolderId}: server rejected ACL change: {Error}", folderId, ex.Message);
            return new SetOutcome { Error = $"Сервер отклонил изменение прав: {ex.Message}" };
        }
    }

    /// <summary>
    /// Also used directly by Get, so both reads and writes report the caller's rights the same way.
    /// </summary>
    internal static FolderAccessControlList Build(IMailFolder imapFolder, long folderId)
    {
        var result = new FolderAccessControlList
        {
            FolderId = folderId,
            Supported = true,
            AvailableRights = StandardRights
        };

        try
        {
            // A null answer from the server becomes an empty string. That makes CanAdminister
            // false and leaves Entries empty.
            result.MyRights = imapFolder.GetMyAccessRights()?.ToString() ?? string.Empty;
            // For example, MyRights "lrswa" sets CanAdminister to true, while "lrs" sets it to
            // false.
            result.CanAdminister = result.MyRights.IndexOf('a') >= 0;

            // Полный список читается только с правом 'a': сервер не каждому
            // покажет чужие права. Обычному пользователю достаточно своих --
            // они вернулись в MyRights выше одной командой MYRIGHTS.
            if (result.CanAdminister)
            {
                foreach (var acl in imapFolder.GetAccessControlList())
                {
                    result.Entries.Add(new FolderAccessControlEntry
                    {
                        Identifier = acl.Name,
                        Rights = acl.Rights?.ToString() ?? string.Empty
                    });
                }
            }
        }
        catch (NotSupportedException)
        {
            // A NotSupportedException from either call discards any partly filled result,
            // including MyRights already read.
            return Unsupported(folderId);
        }

        return result;
    }

    /// <summary>
    /// Apply fills either List (on success) or Error (on failure).
    /// </summary>
    internal sealed class SetOutcome
    {
        public FolderAccessControlList? List { get; set; }

        public string? Error { get; set; }
    }
}
