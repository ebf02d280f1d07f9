/*
 * Inactive is -1, so Unknown stays the zero default.
 */
namespace Storage.Server.Dal.FlexibleTables;

public enum FlexibleTableStatus
{

    Inactive = -1,
    Unknown = 0,
    Active = 1,
}
