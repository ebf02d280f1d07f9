namespace Storage.Server.Dal.Import.Entities;

/// <summary>
/// Sex of an exported user as the source server stores it (a bit: 1 is male).
/// </summary>
public enum SexExport
{
    Female = 0,
    Male = 1
}
