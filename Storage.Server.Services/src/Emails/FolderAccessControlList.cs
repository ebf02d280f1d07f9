using System.Collections.Generic;

namespace Storage.Server.Services.Emails;

/// <summary>
/// IMAP access control list (RFC 4314) of a mail folder as the signed-in user sees it.
/// </summary>
public sealed class FolderAccessControlList
{
    public long FolderId { get; set; }

    /// <summary>
    /// The mail server supports ACL on the folder.
    /// </summary>
    public bool Supported { get; set; }

    /// <summary>
    /// Rights letters the server knows, e.g. "lrswipkxtea".
    /// </summary>
    public string AvailableRights { get; set; }

    /// <summary>
    /// Rights letters of the signed-in user.
    /// </summary>
    public string MyRights { get; set; }

    /// <summary>
    /// The user holds the "a" right, so may read and change the list.
    /// </summary>
    public bool CanAdminister { get; set; }

    /// <summary>
    /// Rights of each identifier; filled only when the user may administer the folder.
    /// </summary>
    public List<FolderAccessControlEntry> Entries { get; set; } = new List<FolderAccessControlEntry>();
}
