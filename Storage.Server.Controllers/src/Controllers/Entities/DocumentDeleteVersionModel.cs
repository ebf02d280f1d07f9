/*
 * Holds an optional document id, an array of file ids, and an optional count of latest versions to
 * keep.
 */
using Storage.Server.Common.Validation;

namespace Storage.Server.Controllers.Controllers.Entities;

public sealed class DocumentDeleteVersionModel
{
    public int? KeepLastVersionCount { get; set; }

    public long[] FileIds { get; set; }

    public long? DocumentId { get; set; }
}
