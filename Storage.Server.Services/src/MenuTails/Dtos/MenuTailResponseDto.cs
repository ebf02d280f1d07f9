using System.Collections.Generic;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Dal.MenuTails.Entities;

namespace Storage.Server.Services.MenuTails.Dtos;

/// <summary>
/// A menu tile as answered to the client, named like <see cref="Entities.MenuTailShortModel"/>.
/// </summary>
public sealed class MenuTailResponseDto
{
    public long Id { get; set; }

    /// <summary>
    /// Titles by culture.
    /// </summary>
    public Dictionary<string, string> TitleLocals { get; set; }

    public TailType TailType { get; set; }

    public Modules Module { get; set; }

    public string IconUrl { get; set; }

    /// <summary>
    /// Address the tile opens.
    /// </summary>
    public string Url { get; set; }

    public int Order { get; set; }

    public long CustomerId { get; set; }

    /// <summary>
    /// Maps a stored tile; null gives null.
    /// </summary>
    public static MenuTailResponseDto MapToMenuTailResponseDto(MenuTailModel model)
    {
        if (model == null)
        {
            return null;
        }

        return new MenuTailResponseDto
        {
            Id = model.Id,
            TitleLocals = model.Titles,
            TailType = model.TailType,
            Module = model.Module,
            IconUrl = model.IconUrl,
            Url = model.RedirectUrl,
            Order = model.Order,
            CustomerId = model.CustomerId
        };
    }
}
