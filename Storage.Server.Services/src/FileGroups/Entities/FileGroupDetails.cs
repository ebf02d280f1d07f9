/*
 * Holds one file group's id, optional customer id, name and system flag, plus include-file,
 * exclude-file and MIME-type lists; the lists have no initializer and may be null.
 */
using System.Collections.Generic;

namespace Storage.Server.Services.FileGroups.Entities;

public sealed class FileGroupDetails
{
    public long Id { get; set; }

    public int? CustomerId { get; set; }

    public string Name { get; set; }

    public bool IsSystem { get; set; }

    public List<string> IncludeFiles { get; set; }

    public List<string> ExcludeFiles { get; set; }

    public List<string> MimeTypeCheck { get; set; }
}
