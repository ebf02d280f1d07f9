/*
 * Flat set of directory fields with no logic. ParentId and OwnerId are non-nullable here, unlike
 * the directory data model, so an unset value reads as zero.
 */
using Storage.Server.Contracts.Files;

namespace Storage.Server.Services.Documents.Entities;

#pragma warning disable CS1591

public sealed class DocumentDirectoryDto
{
    public long Id { get; set; }
    public long ParentId { get; set; }
    public long? PatternId { get; set; }
    public long OwnerId { get; set; }
    public int CustomerId { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }
    public int Order { get; set; }
    public DirectoryType Type { get; set; }
    public long? IconId { get; set; }
    public string Color { get; set; }
    /// <summary>
    /// RoleIds and UserIds have no initializer and stay null unless a caller sets them.
    /// </summary>
    public List<long> RoleIds { get; set; }
    public List<long> UserIds { get; set; }
    public bool SendNotification { get; set; }
    
    /// <summary>
    /// Идентификатор юзера, который создавал каталог.
    /// </summary>
    public long? AuthorId { get; set; }
}
