namespace Storage.Server.Dal.MenuTails.Entities;

/// <summary>
/// Kind of a menu tail, stored as an integer in the "TailType" column.
/// </summary>
public enum TailType
{
    /// <summary>
    /// Opens a module; shown only to users with access to that module.
    /// </summary>
    ModuleTail = 0,

    /// <summary>
    /// Opens a resource by its URL.
    /// </summary>
    ResourceTail = 1,

    /// <summary>
    /// Opens an outside application.
    /// </summary>
    ExternalTail = 2
}
