// The write side of the CardDAV server (IAddressBookCardWriter of the DevGroup.CardDav stand-in): the address books
// that AddressBookService lists through IAddressBookProvider take a PUT card as a link of the book to the contact that
// the vCard names, and lose it on DELETE, through the same IAddressBookService calls the UserAddressBook API makes.

using System.Globalization;
using DevGroup.CardDav;
using DevGroup.CardDav.Model.VCard;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Dal.Addresses.Entities;
using Storage.Server.Services.CardDav;
using Storage.Server.Services.Emails;

namespace Storage.Server.Host;

/// <summary>Stores CardDAV cards as links of the user's address books (card uid = link id).</summary>
public sealed class AddressBookCardWriter : IAddressBookCardWriter
{
    private readonly IAddressBookService _addressBookService;

    public AddressBookCardWriter(IAddressBookService addressBookService)
    {
        _addressBookService = addressBookService;
    }

    /// <summary>
    /// Saves the card as a link of the book: the link of that id when the uid names one of this book, a new link
    /// otherwise. Group books ("g-") hold no links of their own and refuse.
    /// </summary>
    public string SaveCard(IAddressBook addressBook, string uid, VCardDocument card, ICardDavPrincipal principal)
    {
        var user = User(principal);
        if (!string.IsNullOrEmpty(addressBook.Prefix))
        {
            throw new ApiException(ApiStatusCode.Forbidden, message: "Cards are not stored in group address books");
        }

        var link = new UserAddressBookLink
        {
            AddressBookId = addressBook.Id,
            Name = card.DisplayName,
            FirstName = card.GivenName,
            MiddleName = card.AdditionalNames,
            Surname = card.FamilyName,
            Email = card.PreferredEmail,
            PhoneNumbers = card.Phones.Count == 0 ? null : string.Join(",", card.Phones.Select(x => x.Number)),
            Company = card.Organization,
            Department = card.Department,
            Position = card.Title ?? card.Role,
            About = card.Note,
            BirthDate = card.Birthday,
            Address = card.Addresses.Count == 0 ? null : AddressText(card.Addresses[0]),
        };

        var existing = ExistingLink(addressBook, uid, user);
        if (existing != null)
        {
            link.Id = existing.Id;
            link.IsFavorite = existing.IsFavorite;
        }

        return _addressBookService.SaveLink(link, user).Id.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>Deletes the link the uid names; false when it is no link of this book.</summary>
    public bool DeleteCard(IAddressBook addressBook, string uid, ICardDavPrincipal principal)
    {
        var user = User(principal);
        var existing = string.IsNullOrEmpty(addressBook.Prefix) ? ExistingLink(addressBook, uid, user) : null;
        return existing != null && _addressBookService.DeleteLink(existing.Id, user).Success;
    }

    private UserAddressBookLink? ExistingLink(IAddressBook addressBook, string uid, Contracts.Models.User user)
    {
        if (!long.TryParse(uid, NumberStyles.Integer, CultureInfo.InvariantCulture, out var id) || id <= 0)
        {
            return null;
        }

        try
        {
            var link = _addressBookService.GetLinkById(id, user);
            return link.AddressBookId == addressBook.Id ? link : null;
        }
        catch (ApiException exception) when (exception.Code == ApiStatusCode.NotFound)
        {
            return null;
        }
    }

    private static Contracts.Models.User User(ICardDavPrincipal principal) =>
        (principal as CardDavPrincipal)?.User ?? throw new ApiException(ApiStatusCode.Unauthorized);

    private static string AddressText(DevGroup.CardDav.Model.VCard.Types.VCardAddress address) =>
        string.Join(", ", new[] { address.PostOfficeBox, address.Extended, address.Street, address.Locality, address.Region, address.PostalCode, address.Country }
            .Where(x => !string.IsNullOrWhiteSpace(x)));
}
