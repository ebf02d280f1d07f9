/*
 * Light directory record for lists. Parent holds the parent's own short record, so a chain of
 * Parent references can describe the path upward until a null Parent.
 */
using Storage.Server.Contracts.Files;

namespace Storage.Server.Dal.Files.Entities;

/// <summary>
/// Упрощенный вариант объекта IDalDirectory для списков
/// </summary>
public sealed class DirectoryShortParent
{
    public long Id { get; set; }

    public string Name { get; set; }

    public long? ParentId { get; set; }

    public long? OwnerId { get; set; }

    public long? AuthorId { get; set; }

    public DirectoryType Type { get; set; }

    public DirectoryShortParent Parent { get; set; }
}
