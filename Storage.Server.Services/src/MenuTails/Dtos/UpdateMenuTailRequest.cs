using System.Collections.Generic;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Dal.MenuTails.Entities;

namespace Storage.Server.Services.MenuTails.Dtos;

/// <summary>
/// Changes to a menu tile; a field left empty keeps the stored value.
/// </summary>
public sealed class UpdateMenuTailRequest
{
    /// <summary>
    /// Titles by culture; they win over <see cref="TitleRu"/> and <see cref="TitleEn"/>.
    /// </summary>
    public Dictionary<string, string> TitleLocals { get; set; }

    /// <summary>
    /// Russian title.
    /// </summary>
    public string TitleRu { get; set; }

    /// <summary>
    /// English title.
    /// </summary>
    public string TitleEn { get; set; }

    /// <summary>
    /// New icon as base64, with or without a data-URL prefix.
    /// </summary>
    public string IconBase64 { get; set; }

    /// <summary>
    /// Customer the tile moves to.
    /// </summary>
    public long? CustomerId { get; set; }

    /// <summary>
    /// Module the tile is shown in.
    /// </summary>
    public Modules? Module { get; set; }

    /// <summary>
    /// Kind of tile.
    /// </summary>
    public TailType? TailType { get; set; }

    /// <summary>
    /// Address the tile opens.
    /// </summary>
    public string Url { get; set; }
}
