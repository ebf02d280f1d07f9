/*
 * Describes one document version. IsCurrent is true when FileId equals CurrentFileId, for example
 * when both are 7.
 */
using System;

namespace Storage.Server.Dal.Files;

public sealed class DocumentVersion
{

    public long Id { get; set; }

    public long FileId { get; set; }

    public long Size { get; set; }

    public long OwnerId { get; set; }

    public DateTime Date { get; set; }

    public long CurrentFileId { get; set; }

    public bool IsCurrent => CurrentFileId == FileId;
}
