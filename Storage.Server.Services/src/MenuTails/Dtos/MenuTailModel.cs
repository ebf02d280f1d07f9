using System.Collections.Generic;
using System.IO;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Dal.MenuTails.Entities;

namespace Storage.Server.Services.MenuTails.Dtos;

/// <summary>
/// A menu tile of an organisation as it is edited: titles per culture, target address, icon.
/// </summary>
public sealed class MenuTailModel
{
    /// <summary>
    /// Tile id; 0 for a new tile.
    /// </summary>
    public long Id { get; set; }

    /// <summary>
    /// Titles keyed by culture ("ru", "en").
    /// </summary>
    public Dictionary<string, string> Titles { get; set; }

    /// <summary>
    /// Address of the tile's icon.
    /// </summary>
    public string IconUrl { get; set; }

    /// <summary>
    /// Address the tile leads to.
    /// </summary>
    public string RedirectUrl { get; set; }

    /// <summary>
    /// Module the tile opens; NotSet for a custom tile.
    /// </summary>
    public Modules Module { get; set; }

    /// <summary>
    /// Position in the menu.
    /// </summary>
    public int Order { get; set; }

    /// <summary>
    /// File of an uploaded icon.
    /// </summary>
    public long? IconFileId { get; set; }

    /// <summary>
    /// Kind of tile.
    /// </summary>
    public TailType TailType { get; set; }

    /// <summary>
    /// Organisation the tile belongs to.
    /// </summary>
    public long CustomerId { get; set; }

    /// <summary>
    /// New icon content; an empty stream keeps the icon as it is.
    /// </summary>
    public Stream IconStream { get; set; }
}
