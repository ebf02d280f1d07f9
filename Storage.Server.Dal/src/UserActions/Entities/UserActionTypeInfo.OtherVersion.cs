/*
 * Describes an action type by its code and system, with its name in one culture and a level.
 */
namespace Storage.Server.Dal.UserActions.Entities;

public sealed class UserActionTypeInfo
{
    public long Id { get; set; }

    public string TypeCode { get; set; }

    public string System { get; set; }

    public string Culture { get; set; }

    public string Name { get; set; }

    public int Level { get; set; }
}
