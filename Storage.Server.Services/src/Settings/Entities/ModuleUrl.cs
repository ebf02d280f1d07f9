using Storage.Server.Dal.MenuTails.Entities;

namespace Storage.Server.Services.Settings.Entities;

/// <summary>
/// A module entry of the user's menu: where it leads, its title and icon, and whether the user
/// sees it and may open it.
/// </summary>
public sealed class ModuleUrl
{
    /// <summary>
    /// Address of the module.
    /// </summary>
    public string Url { get; set; }

    /// <summary>
    /// Module name (a <c>Modules</c> member name).
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// Title in the user's culture.
    /// </summary>
    public string Title { get; set; }

    /// <summary>
    /// Address of the icon.
    /// </summary>
    public string Icon { get; set; }

    /// <summary>
    /// Kind of menu tile.
    /// </summary>
    public TailType TailType { get; set; }

    /// <summary>
    /// The entry is shown in the menu.
    /// </summary>
    public bool ShowItem { get; set; }

    /// <summary>
    /// The user may open the module.
    /// </summary>
    public bool HasAccess { get; set; }
}
