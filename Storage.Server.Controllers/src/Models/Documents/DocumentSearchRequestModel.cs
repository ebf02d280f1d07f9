/*
 * Document search criteria bound from the request: text and paging, sort, scope and file-type
 * filters, owner and access filters, content and name matching, and creation and modification date
 * presets with optional explicit bounds.
 */
using Storage.Server.Contracts;
using Storage.Server.Contracts.Files;
using Storage.Server.Services.Contacts;
using Storage.Server.Services.Documents.Entities;

namespace Storage.Server.Controllers.Models.Documents;

public sealed class DocumentSearchRequestModel
{
    public string Text { get; set; } = null!;

	public long? Id { get; set; }

    public int? Size { get; set; }

    public int? Offset { get; set; }

    public SearchField Field { get; set; }

    public int? SortOrder { get; set; }

    public string? SortField { get; set; }

    public bool? IncludeHidden { get; set; }

    public DocumentDirectorySearchScope Scope { get; set; }

    /// <summary>
    /// This and the other arrays and lists declared with null! stay null when the request omits
    /// them, despite their non-null type.
    /// </summary>
    public DirectoryType[] CustomScopes { get; set; } = null!;

    public List<SearchFileType> FileTypes { get; set; } = null!;

    public SearchOwnerFilter Owner { get; set; }

    public long[] OwnerIds { get; set; } = null!;

    public string Contents { get; set; } = null!;

    public bool ExactMatch { get; set; }

	public string? Name { get; set; }

    /// <summary>
    /// The preset is stored separately from the optional From and To bounds, and this type does not
    /// check them against each other.
    /// </summary>
    public SearchDatePeriod CreationDate { get; set; }

    public DateTime? CreationDateFrom { get; set; }

    public DateTime? CreationDateTo { get; set; }

    public SearchDatePeriod ModificationDate { get; set; }

    public DateTime? ModificationDateFrom { get; set; }

    public DateTime? ModificationDateTo { get; set; }

    public long[] AccessGivenToUserIds { get; set; } = null!;

    public long[] AccessGrantedByUserIds { get; set; } = null!;

    public long[] CategoryIds { get; set; } = null!;
}
