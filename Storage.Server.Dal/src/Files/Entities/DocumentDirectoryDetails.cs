/*
 * Holds a directory id with Count, ReadCount and an optional latest document date.
 */
using System;

namespace Storage.Server.Dal.Files.Entities;

public sealed class DocumentDirectoryDetails
{
    public long Id { get; set; }

    public int Count { get; set; }

    public int ReadCount { get; set; }

    public DateTime? MaxDocumentDate { get; set; }
}
