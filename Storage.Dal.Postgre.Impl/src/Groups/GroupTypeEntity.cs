/*
 * Plain data holder for a group type's id and name.
 */
namespace Storage.Dal.Postgre.Impl.Groups;

public sealed class GroupTypeEntity
{
    public int Id { get; set; }
    public string Name { get; set; }
}
