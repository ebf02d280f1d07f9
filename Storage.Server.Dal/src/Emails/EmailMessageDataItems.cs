/*
 * Bit flags naming message fields; they combine, so Labels | Body is 0x3.
 */
using System;

namespace Storage.Server.Dal.Emails;

[Flags]
public enum EmailMessageDataItems
{
    None = 0,

    Labels = 0x1,

    Body = 0x2,

    HtmlBody = 0x4,

    WasRead = 0x8,

    Important = 0x10,

    IsRevoked = 0x20,

    Uid = 0x40,

    FolderId = 0x80,
}
