using System.Collections.Generic;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Dal.MenuTails.Entities;

namespace Storage.Server.Services.MenuTails.Entities;

/// <summary>
/// A menu tile as the menu shows it.
/// </summary>
public sealed class MenuTailShortModel
{
    /// <summary>
    /// Tile id.
    /// </summary>
    public long Id { get; set; }

    /// <summary>
    /// Titles keyed by culture ("ru", "en").
    /// </summary>
    public Dictionary<string, string> TitleLocals { get; set; }

    /// <summary>
    /// Kind of tile.
    /// </summary>
    public TailType TailType { get; set; }

    /// <summary>
    /// Module the tile opens.
    /// </summary>
    public Modules Module { get; set; }

    /// <summary>
    /// Address of the tile's icon.
    /// </summary>
    public string IconUrl { get; set; }

    /// <summary>
    /// Address the tile leads to.
    /// </summary>
    public string Url { get; set; }

    /// <summary>
    /// Position in the menu.
    /// </summary>
    public int Order { get; set; }
}
