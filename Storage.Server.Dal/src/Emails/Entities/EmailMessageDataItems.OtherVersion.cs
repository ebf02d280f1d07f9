/*
 * Flag set of email message data parts; each member is a distinct power of two, so members combine
 * by bitwise OR, and None selects none.
 */
using System;

namespace Storage.Server.Dal.Emails.Entities;

[Flags]
public enum EmailMessageDataItems
{
    None = 0,

    Labels = 1,

    Body = 2,

    HtmlBody = 4,

    WasRead = 8,

    Important = 16,

    IsRevoked = 32,

    Uid = 64,

    FolderId = 128,

    WasSent = 256,

    WasReplied = 512,

    ThreadId = 1024,

    HasThreadAttachments = 2048,

    ParentId = 4096,

    HasChildren = 8192
}
