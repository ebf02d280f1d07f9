using System;

namespace Storage.Server.Dal.Emails.Entities;

/// <summary>
/// Each member is a separate bit, so several items combine in one value. None (0) selects nothing,
/// and the next member takes 1 &lt;&lt; 16.
/// </summary>
[Flags]
public enum EmailMessageDataItems
{
    None =          0,
    Labels =        1 << 0,
    Body =          1 << 1,
    HtmlBody =      1 << 2,
    WasRead =       1 << 3,
    Important =     1 << 4,
    IsRevoked =     1 << 5,
    Uid =           1 << 6,
    FolderId =      1 << 7,
    /// <summary>The same as FolderId.</summary>
    Folder = FolderId,
    /// <summary>The same as WasRead.</summary>
    Read = WasRead,
    WasSent =       1 << 8,
    WasReplied =    1 << 9,
    ThreadId =      1 << 10,
    HasThreadAttachments = 1 << 11,
    ParentId =      1 << 12,
    HasChildren =   1 << 13,
    HasAttachments = 1 << 14,
    MdnSent = 1 << 15,
    /// <summary>The folder version stored with the folder id (004 EmailService.ImapMoveAndSave); the next free bit.</summary>
    FolderVersion = 1 << 16,
}
