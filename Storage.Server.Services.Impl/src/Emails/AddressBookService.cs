/*
 * Keeps each user's address books and the links from those books to contacts, and serves them both
 * to the API and to a CardDAV server. GetUserAddressBooks is the hub: it loads the user's books,
 * stamps CardUrl, CTag and ETag, creates any missing standard book and caches the list per user.
 * Nearly every other method goes through it, directly or via CheckRights. Saving a link resolves
 * or creates the underlying contact and settles the link's name and favorite state. GetLinks
 * merges stored links with a contact search and turns contacts that have no link into synthetic
 * entries with negative ids. Favorites sit in a second cache, which every write that changes them
 * clears.
 */
using Bsa.Search.Core;
using DevGroup.CardDav;
using DevGroup.CardDav.Entities;
using DevGroup.CardDav.Helpers;
using DevGroup.CardDav.Models;
using DevGroup.CardDav.Mvc;
using DevGroup.iCalendar;
using FileStorage.Core.Base;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Storage.Server.Common;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Common.Extensions;
using Storage.Server.Common.Helpers;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Addresses;
using Storage.Server.Dal.Addresses.Entities;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Auth.Entities;
using Storage.Server.Dal.Contacts;
using Storage.Server.Dal.Entities;
using Storage.Server.Dal.Favorites;
using Storage.Server.Dal.Groups;
using Storage.Server.Dal.Users;
using Storage.Server.Services.AccessRights;
using Storage.Server.Services.CardDav;
using Storage.Server.Services.Customers;
using Storage.Server.Services.Emails;
using Storage.Server.Services.Emails.Entities;
using Storage.Server.Services.Entities;
using Storage.Server.Services.Groups;
using Storage.Server.Services.Impl.Contacts;
using Storage.Server.Services.Users;
using System.Globalization;
using System.Text;

namespace Storage.Server.Services.Impl.Emails;

public sealed class AddressBookService : IAddressBookService, IAddressBookProvider, IDisposable
{
    private readonly IUserAddressBookRepository _userAddressBookRepository;
    private readonly IAccessRightsService _accessRightsService;
    private readonly IContactService _contactService;
    private readonly IUserService _userService;
    private readonly IGroupService _groupService;
        private readonly IGroupRepository _groupRepository;
    private readonly IMessageSettingsService _messageSettingsService;
    private readonly IRoleService _roleService;
    private readonly ICustomersService _customersService;
    private readonly IUserFavoriteRepository _userFavoriteRepository;
    /// <summary>
    /// Caches contact id to favorite record per user, under the key "ufk_{userId}".
    /// GetUserFavorites fills it; SaveLink and DeleteLink delete the key so the next read goes back
    /// to the repository.
    /// </summary>
    private readonly Cache<string, Dictionary<long, UserFavorite>> _userFavoriteContacts = new Cache<Dictionary<long, UserFavorite>>();
    /// <summary>
    /// Caches each user's book list by user id, with the 600-second lifetime set in the
    /// constructor. The cached list object is what GetUserAddressBooks hands out, so callers see
    /// and share that same instance. Save and Delete drop only the calling user's entry.
    /// </summary>
    private readonly Cache<long, List<UserAddressBook>> _cacheAddressBook;
    private readonly IUserPositionsService _userPositionsService;
    private readonly ILogger<AddressBookService> _logger;
    /// <summary>
    /// Copied once from the security settings and passed as UseLike to every link and contact
    /// search this class builds.
    /// </summary>
    private readonly bool _canLikeSearch;
    /// <summary>
    /// SelectPreferredLink uses these weights when one contact has links in several books: the link
    /// whose book has the higher weight is shown. Private (300) beats Favorite (200), which beats
    /// Main and Other (100), which beat Organization (0). Book types not listed here, and books not
    /// found, also score 100 through GetAddressBookPriority.
    /// </summary>
    private static readonly Dictionary<UserAddressBookType, int> AddressBookPriorities = new()
    {
        [UserAddressBookType.Private] = 300,
        [UserAddressBookType.Favorite] = 200,
        [UserAddressBookType.Main] = 100,
        [UserAddressBookType.Other] = 100,
        [UserAddressBookType.Organization] = 0
    };
    private static readonly char[] Separator = { '<', ' ', '>', '"' };

    public AddressBookService(IUserAddressBookRepository userAddressBookRepository, IAccessRightsService accessRightsService, IContactService contactService, IUserService userService, IGroupService groupService, IGroupRepository groupRepository, IMessageSettingsService messageSettingsService, IRoleService roleService, ICustomersService customersService, IUserFavoriteRepository userFavoriteRepository, ILoggerFactory loggerFactory, ISecuritySettings securitySettings, IUserPositionsService userPositionsService)
    {
        // securitySettings is read right here, so it is checked first; the other dependencies are
        // stored as given.
        ArgumentNullException.ThrowIfNull(securitySettings);
        _canLikeSearch = securitySettings.CanLikeSearch;
        _userAddressBookRepository = userAddressBookRepository;
        _accessRightsService = accessRightsService;
        _contactService = contactService;
        _userService = userService;
        _groupService = groupService;
        _groupRepository = groupRepository;
        _messageSettingsService = messageSettingsService;
        _roleService = roleService;
        _customersService = customersService;
        _userFavoriteRepository = userFavoriteRepository;
        _cacheAddressBook = new Cache<long, List<UserAddressBook>>(seconds: 600);
        _userPositionsService = userPositionsService;
        _logger = loggerFactory.CreateLogger<AddressBookService>();
    }

    /// <summary>
    /// Saves one link for the caller. The owner is forced to the caller, and FillOrAdd then picks
    /// the book, resolves the contact and sets ContactId and Name. FillOrAdd must run before the
    /// repository save because that save depends on these fields.
    /// </summary>
    public UserAddressBookLink SaveLink(UserAddressBookLink item, User currentUser)
    {
        ArgumentNullException.ThrowIfNull(item);
        ArgumentNullException.ThrowIfNull(currentUser);
        item.OwnerId = currentUser.Id;
        FillOrAdd(item, currentUser);
        item = _userAddressBookRepository.SaveLink(item);
        // The link's IsFavorite flag is mirrored into the favorites repository for its contact, as
        // either an add or a remove. The cached favorites for the caller are then dropped, so that
        // GetLinks and GetContainsContactInAdBooks reload them.
        if (item.IsFavorite)
        {
            _userFavoriteRepository.Add(new[] { item.ContactId }, currentUser.Id, EntityTypes.Contact);
        }
        else
        {
            _userFavoriteRepository.Remove([item.ContactId], currentUser.Id, EntityTypes.Contact);
        }
        _userFavoriteContacts.Delete($"ufk_{currentUser!.Id}");
        // item.Contact is the ContactDetails set by FillOrAdd, so the ContactDetails overload
        // runs. It overlays the link's non-blank fields onto that same object.
        MapContact(item, item.Contact);
        return item;
    }

    /// <summary>
    /// Prepares a link for saving and returns the resolved contact details. With AddressBookId 0
    /// the caller's first Other book is used and written back. Any other id needs Write rights.
    /// Favorite and Organization books reject direct links with BadRequest.
    /// </summary>
    private ContactDetails FillOrAdd(UserAddressBookLink item, User currentUser)
    {
        UserAddressBook addressBook;
        if (item.AddressBookId == 0)
        {
            // GetUserAddressBooks adds an Other book for a user who owns none. The type filter
            // also keeps Other books that are shared with the caller, and the first match is
            // taken.
            addressBook = GetUserAddressBook(currentUser, UserAddressBookType.Other);
            item.AddressBookId = addressBook.Id;
        }
        else
        {
            addressBook = CheckRights(item.AddressBookId, currentUser, AccessType.Write);
        }
        if (addressBook.Type == UserAddressBookType.Favorite || addressBook.Type == UserAddressBookType.Organization)
        {
            throw new ApiException(ApiStatusCode.BadRequest);
        }

        // IsPersonal is only ever raised here, never cleared, so a value already true on the
        // incoming link stays true.
        if (addressBook.OwnerId == currentUser.Id)
        {
            item.IsPersonal = true;
        }

        // Without supplied details, the contact is described from the link's flat fields.
        // PhoneNumbers is split on commas into work phones, so "111,222" gives two work phones.
        // With supplied details, the link's flat fields are instead overwritten from them.
        if (item.Contact == null)
        {
            item.Contact = new ContactDetails
            {
                Email = item.Email,
                Position = item.Position,
                Address = item.Address,
                About = item.About,
                Department = item.Department,
                Company = item.Company,
                WorkPhone = item.PhoneNumbers?.Split(','),
                BirthDate = item.BirthDate,
                FirstName = item.FirstName,
                MiddleName = item.MiddleName,
                Surname = item.Surname,
                LocalPhone = item.LocalPhone,
            };
        }
        else
        {
            FillLinkFromContact(item);
        }

        // Finds the contact by id, email or phone, or creates it. Its fields are updated only when
        // it is new or is the caller's own unbound import.
        var contact = GetOrAddContact(item.Contact, currentUser);
        // Putting a contact into the Private book removes its links from the caller's own Other
        // books, so the contact is not listed in both.
        if (addressBook.Type == UserAddressBookType.Private)
        {
            CleanupAutoLinksFromOther(contact.Id, currentUser);
        }
        // Keeps one link per contact per book. An existing link for this contact in the target
        // book is deleted when it is not the link being saved, so saving a new link (Id 0)
        // replaces the old one.
        var nameDouble = _userAddressBookRepository.GetLinkByContactIds([contact.Id], [item.AddressBookId]).FirstOrDefault();
        if (nameDouble != null && nameDouble.Id != item.Id)
        {
            _userAddressBookRepository.DeleteLinks([nameDouble.Id]);
        }
        item.ContactId = contact.Id;
        item.Contact = contact;
        item.Name = item.GetFullName();
        var contactFullName = contact.GetFullName();
        if (string.IsNullOrWhiteSpace(item.Name) || item.Name.IsValidEmail())
        {
            if (!string.IsNullOrWhiteSpace(contactFullName) && !contactFullName.IsValidEmail())
            {
                item.Name = contactFullName;
            }
            else if (!string.IsNullOrWhiteSpace(contact.FullName) && !contact.FullName.IsValidEmail())
            {
                item.Name = contact.FullName;
            }
        }

        if (string.IsNullOrWhiteSpace(item.Name) || item.Name.IsValidEmail())
        {
            var fallbackEmail = !string.IsNullOrWhiteSpace(item.Email) ? item.Email : contact.Email;
            if (!string.IsNullOrWhiteSpace(fallbackEmail))
            {
                item.Name = fallbackEmail;
            }
        }
        return contact;
    }

    /// <summary>
    /// Removes links to one contact from the Other books the caller owns. It returns early when the
    /// caller owns no Other book or when no such link exists.
    /// </summary>
    private void CleanupAutoLinksFromOther(long contactId, User currentUser)
    {
        // GetUserAddressBooks(user, type) also returns Other books that are only shared with the
        // caller; the owner filter keeps those from being touched.
        var otherBookIds = GetUserAddressBooks(currentUser, UserAddressBookType.Other)
            .Where(x => x.OwnerId == currentUser.Id)
            .Select(x => x.Id)
            .ToList();
        if (!otherBookIds.FastAny()) return;
        var autoLinksFromOther = _userAddressBookRepository.GetLinkByContactIds([contactId], otherBookIds).ToList();
        if (!autoLinksFromOther.FastAny()) return;
        var linkIds = autoLinksFromOther.Select(x => x.Id).ToList();
        _userAddressBookRepository.DeleteLinks(linkIds);
        // The joined id strings are built only when Information logging is enabled.
        if (_logger is { } logger && logger.IsEnabled(LogLevel.Information))
        {
            var affectedBookIds = autoLinksFromOther.Select(x => x.AddressBookId).Distinct().ToList();
            logger.LogInformation(
                "Removed auto links from Other books for ContactId={ContactId}, UserId={UserId}, AddressBookIds={AddressBookIds}, LinkIds={LinkIds}",
                contactId,
                currentUser.Id,
                string.Join(",", affectedBookIds),
                string.Join(",", linkIds));
        }
    }

    /// <summary>
    /// Copies the supplied details into the link's flat fields, overwriting even with nulls.
    /// </summary>
    private static void FillLinkFromContact(UserAddressBookLink item)
    {
        item.Address = item.Contact.Address;
        item.BirthDate = item.Contact.BirthDate;
        item.MiddleName = item.Contact.MiddleName;
        item.Surname = item.Contact.Surname;
        item.Department = item.Contact.Department;
        item.Company = item.Contact.Company;
        item.FirstName = item.Contact.FirstName;
        item.Email = item.Contact.Email;
        item.Position = item.Contact.Position;
        item.About = item.Contact.About;
        item.LocalPhone = item.Contact.LocalPhone;
        // Phones are stored as a JSON object with MobilePhone and WorkPhone lists, with blanks and
        // duplicates removed; for example MobilePhone ["1", "", "1"] becomes ["1"]. MapContact
        // recognises this form by its leading '{'.
        item.PhoneNumbers = JsonConvert.SerializeObject(new UserAddressBookLinkContactContainer
        {
            MobilePhone = item.Contact.MobilePhone?.Where(s => !string.IsNullOrWhiteSpace(s)).Distinct().ToList(),
            WorkPhone = item.Contact.WorkPhone?.Where(s => !string.IsNullOrWhiteSpace(s)).Distinct().ToList()
        });
    }

    /// <summary>
    /// Returns the first visible book of the type, or null.
    /// </summary>
    private UserAddressBook GetUserAddressBook(User currentUser, UserAddressBookType userAddressBookType)
    {
        return GetUserAddressBooks(currentUser, userAddressBookType).FirstOrDefault();
    }

    /// <summary>
    /// Resolves the request to a stored contact, creating one when SearchContact finds nothing. A
    /// new contact's Login is its email, or its first phone if there is no email, and BadRequest is
    /// thrown when both are blank. The result is returned as ContactDetails.
    /// </summary>
    private ContactDetails GetOrAddContact(ContactDetails request, User currentUser)
    {
        var contact = SearchContact(request);
        var phoneNumber = GetPhoneNumber(request);
        var isNew = contact == null;
        if (contact == null)
        {
            contact = new Contact();
            var login = request.Email;
            if (string.IsNullOrWhiteSpace(login))
            {
                login = phoneNumber;
            }

            if (string.IsNullOrWhiteSpace(login))
            {
                throw new ApiException(ApiStatusCode.BadRequest, message: "Login can not be null or empty");
            }

            contact.Login = login;
            contact.Email = request.Email;
            contact.PhoneNumber = phoneNumber;
        }

        // Request fields are applied only to a new contact, or to one this caller imported that is
        // not bound to a user account. Contacts of registered users or other importers come back
        // unchanged.
        var isOwnImport = contact.ImportedByUserId == currentUser.Id && contact.UserId == null;
        if (isNew || isOwnImport)
        {
            var additional = GetContactAdditional(request);
            var contactPhones = new List<ContactPhoneEntity>();

            contact.Address = request.Address;
            contact.FirstName = request.FirstName;
            contact.MiddleName = request.MiddleName;
            contact.Surname = request.Surname;
            contact.Json = JsonConvert.SerializeObject(additional);
            contact.PhoneNumbers = contactPhones;
            contact.BirthDate = request.BirthDate;
            contact.Comment = request.About;
            contact.ImportedByUserId = currentUser.Id;
            contact.FullName = contact.GetFullName();
            // The email and phone are replaced only when no other contact already holds the new
            // value. For a new contact both already equal the request's values, so these checks
            // change nothing.
            if (contact.Email != request.Email && !string.IsNullOrWhiteSpace(request.Email) && _contactService.GetByEmail(request.Email) == null)
            {
                contact.Email = request.Email;
            }

            if (contact.PhoneNumber != phoneNumber && _contactService.GetByPhone(phoneNumber) == null)
            {
                contact.PhoneNumber = phoneNumber;
            }

            if (string.IsNullOrEmpty(contact.FullName))
            {
                contact.FirstName = contact.Email ?? phoneNumber;
                contact.FullName = contact.GetFullName();
            }

            if (string.IsNullOrEmpty(contact.FullName))
            {
                throw new ApiException(ApiStatusCode.BadRequest, message: "Full name can not be empty");
            }
            // Saving happens only in this branch; found contacts that may not be edited are never
            // written.
            _userService.Save([contact]);
        }

        return contact.MapContactDetails();
    }

    /// <summary>
    /// Builds the extra attributes (city, company, department and position) that GetOrAddContact
    /// stores serialized in Contact.Json.
    /// </summary>
    private static ContactAdditional GetContactAdditional(ContactDetails request)
    {
        return new ContactAdditional
        {
            City = new UserCity
            {
                Name = request.City,
            },
            Company = request.Company,
            Department = new GroupEntity
            {
                Name = request.Department,
            },
            Position = request.Position,
        };
    }

    /// <summary>
    /// Returns the first mobile phone, or the first work phone when that is null or empty. Example:
    /// MobilePhone [] and WorkPhone ["222"] gives "222". The result can be null or empty when
    /// neither list yields a value, and a whitespace-only first entry is returned as is.
    /// </summary>
    private static string GetPhoneNumber(ContactDetails request)
    {
        var phoneNumber = string.Empty;
        if (request.MobilePhone != null)
        {
            phoneNumber = request.MobilePhone.FirstOrDefault();
        }

        if (request.WorkPhone != null && string.IsNullOrEmpty(phoneNumber))
        {
            phoneNumber = request.WorkPhone.FirstOrDefault();
        }

        return phoneNumber;
    }

    /// <summary>
    /// Looks a contact up by Id when positive, then by email, then by each non-blank mobile phone,
    /// then by each non-blank work phone. The first hit wins, and null is returned when nothing
    /// matches.
    /// </summary>
    public Contact SearchContact(ContactDetails request)
    {
        ArgumentNullException.ThrowIfNull(request);
        Contact contact = null;
        if (request.Id > 0)
        {
            contact = _contactService.GetById(request.Id);
        }

        if (!string.IsNullOrWhiteSpace(request.Email) && contact == null)
        {
            contact = _contactService.GetByEmail(request.Email);
        }

        // Each loop stops on the iteration after a phone matched, and the later stages are skipped
        // because contact is no longer null.
        if (request.MobilePhone != null && contact == null)
        {
            foreach (var phoneItem in request.MobilePhone)
            {
                if (contact != null)
                {
                    break;
                }

                if (!string.IsNullOrWhiteSpace(phoneItem))
                {
                    contact = _contactService.GetByPhone(phoneItem);
                }
            }
        }

        if (request.WorkPhone != null && contact == null)
        {
            foreach (var phoneItem in request.WorkPhone)
            {
                if (contact != null)
                {
                    break;
                }

                if (!string.IsNullOrWhiteSpace(phoneItem))
                {
                    contact = _contactService.GetByPhone(phoneItem);
                }
            }
        }
        return contact;
    }

    /// <summary>
    /// Returns every book visible to the user, both owned and shared, from the cache when present.
    /// On a miss it stamps each loaded book and adds the standard books the user lacks. It then
    /// caches the list, so later calls, including CheckRights, see those books without another
    /// load.
    /// </summary>
    public ICollection<UserAddressBook> GetUserAddressBooks(User user)
    {
        ArgumentNullException.ThrowIfNull(user);
        var creatingUserAddressBooks = default(List<UserAddressBook>);
        var addressBook = _cacheAddressBook[user.Id];
        if (addressBook == null)
        {

            var uri = _messageSettingsService.GetDefault(MessageKeys.ApiUrl, MessageKeys.ApiUrlDefault);
            addressBook = _userAddressBookRepository.GetUser(user);
            var isPersonal = false;
            var isFavorite = false;
            var isInbox = false;
            var isOther = false;
            foreach (var item in addressBook)
            {
                // CTag and ETag are the ChangedAt ticks. A book with no ChangedAt gets the current
                // time, so its tag differs on each reload.
                var changedAt = item.ChangedAt ?? DateTime.UtcNow;
                var ctag = changedAt.Ticks.ToString(CultureInfo.InvariantCulture);
                // CardUrl joins the ApiUrl setting with a path built from the user id and Prefix +
                // Id; for example Prefix "g-" and Id 5 give "g-5".
                var cardUrl = UrlsHelper.GetAddressBookUrl(user.Id.ToString(CultureInfo.InvariantCulture),
                    $"{item.Prefix}{item.Id}");
                item.CardUrl = uri.UrlCombine(cardUrl);

                // Only books the user owns count as present standard books; a shared Private book
                // does not stop creation of the user's own.
                if (item.OwnerId == user.Id)
                {
                    switch (item.Type)
                    {
                        case UserAddressBookType.Private:
                            isPersonal = true;
                            break;
                        case UserAddressBookType.Favorite:
                            isFavorite = true;
                            break;
                        // The Organization book's tag follows _userService.GetMaxDate() when that
                        // returns a value, rather than the book's own ChangedAt.
                        case UserAddressBookType.Organization:
                            var dateAi = _userService.GetMaxDate();
                            if (dateAi != null)
                            {
                                ctag = dateAi.Value.Ticks.ToString(CultureInfo.InvariantCulture);
                            }
                            isInbox = true;
                            break;
                        case UserAddressBookType.Other:
                            isOther = true;
                            break;
                    }
                }
                item.CTag = ctag;
                item.ETag = ctag;
            }

            // Each missing standard book is created: Private is named after the user's short name,
            // and Favorite, Organization and Other get fixed names. They are added after the
            // stamping loop, so they carry no CardUrl, CTag or ETag while this list stays cached.
            if (!isPersonal)
            {
                Create(user.Contact.GetShortName(), UserAddressBookType.Private);
            }

            if (!isFavorite)
            {
                Create("Избранное", UserAddressBookType.Favorite);
            }

            if (!isInbox)
            {
                Create("Организация", UserAddressBookType.Organization);
            }

            if (!isOther)
            {
                Create("Другие", UserAddressBookType.Other);
            }

            // New books are saved one by one through the repository before the list is cached.
            if (creatingUserAddressBooks?.Count > 0)
            {
                foreach (var creating in creatingUserAddressBooks)
                {
                    _userAddressBookRepository.Save(creating);
                }
            }

            _cacheAddressBook[user.Id] = addressBook;
        }

        return addressBook;

        // The local function appends to both the pending save list and the returned list,
        // capturing user and addressBook from the enclosing method.
        void Create(string name, UserAddressBookType type)
        {
            // The pending list is created only when a book is missing, so the save step is skipped
            // when it stays null.
            creatingUserAddressBooks ??= new List<UserAddressBook>();
            var creating = new UserAddressBook
            {
                Name = name,
                Type = type,
                OwnerId = user.Id,
            };
            creatingUserAddressBooks.Add(creating);
            addressBook.Add(creating);
        }
    }

    /// <summary>
    /// Deletes a book after a Full rights check. A book not visible to the caller gives NotFound.
    /// Only the caller's cached list is dropped; other users who see a shared book keep their
    /// cached lists until they expire.
    /// </summary>
    public bool Delete(long id, User currentUser)
    {
        CheckRights(id, currentUser, AccessType.Full);
        _userAddressBookRepository.Delete(id);
        _cacheAddressBook.Delete(currentUser.Id);
        return true;
    }

    /// <summary>
    /// Moves a link to book id and returns true. A missing link gives NotFound. Write rights are
    /// needed on both the target book and the link's current book, and only AddressBookId changes.
    /// </summary>
    public bool MoveLink(long id, long linkId, User currentUser)
    {
        var link = _userAddressBookRepository.GetLink(linkId);
        if (link == null)
        {
            throw new ApiException(ApiStatusCode.NotFound, message: $"Link not found {linkId}");
        }

        CheckRights(id, currentUser, AccessType.Write);
        CheckRights(link.AddressBookId, currentUser, AccessType.Write);
        link.AddressBookId = id;
        _userAddressBookRepository.SaveLink(link);
        return true;
    }

    /// <summary>
    /// Deletes a link after a Full rights check on its book, and reports the contact counts of the
    /// groups it belonged to. The contact leaves the caller's favorites whether or not the caller
    /// owns the link.
    /// </summary>
    public DeleteLinkResult DeleteLink(long id, User currentUser)
    {
        ArgumentNullException.ThrowIfNull(currentUser);
        var link = _userAddressBookRepository.GetLink(id);
        if (link == null)
        {
            throw new ApiException(ApiStatusCode.NotFound, message: $"Link not found {id}, for user id {currentUser.Id}");
        }

        CheckRights(link.AddressBookId, currentUser, AccessType.Full);
        _userFavoriteRepository.Remove([link.ContactId], currentUser.Id, EntityTypes.Contact);
        _userFavoriteContacts.Delete($"ufk_{currentUser!.Id}");
        // Groups are read before any deletion, so their counts can be reported afterwards. A null
        // relation result becomes an empty list.
        var groups = _groupService.GetRelations(currentUser, [link.ContactId], EntityTypes.Contact)?.Select(x => x.GroupId).Distinct().ToList() ?? new List<long>(0);
        // When the caller owns the link, the caller's other links to the same contact in their own
        // Private, Main and Other books go too, and the contact is removed from each group found.
        // Otherwise only this link is deleted.
        if (link.OwnerId == currentUser.Id)
        {
            var ids = new HashSet<long>
            {
                link.Id,
            };
            // The `is A or B or C` pattern applies to Type alone, so the owner check applies to
            // all three types.
            var otherBooksIds = GetUserAddressBooks(currentUser)
                .Where(x => x.OwnerId == currentUser.Id && x.Type is UserAddressBookType.Private or UserAddressBookType.Main or UserAddressBookType.Other)
                .Select(x => x.Id)
                .ToList();
            if (otherBooksIds.FastAny())
            {
                var favoriteLinks = _userAddressBookRepository.GetLinkByContactIds([link.ContactId], otherBooksIds);
                foreach (var item in favoriteLinks.Select(x => x.Id))
                {
                    ids.Add(item);
                }
            }

            _userAddressBookRepository.DeleteLinks(ids.ToList());
            if (groups.FastAny())
            {
                foreach (var groupId in groups)
                {
                    _groupRepository.RemoveRelation(groupId, link.ContactId);
                }
            }
        }
        else
        {
            _userAddressBookRepository.DeleteLinks([id]);
        }

        // Возвращаем счётчики обновлённых групп
        var updatedGroupCounts = new Dictionary<long, int>();
        // Counts come from the group service. A group missing from its answer is reported as 0;
        // for example, groups [5, 7] with counts {5: 3} give {5: 3, 7: 0}.
        if (groups.FastAny())
        {
            foreach (var count in _groupService.GetCount(new()
            {
                User = currentUser,
                Ids = groups,
                EntityTypes = EntityTypes.Contact
            }) ?? new List<Counters>(0))
            {
                // TotalCount is narrowed to int here.
                if (count != null) updatedGroupCounts[count.Id] = (int)count.TotalCount;
            }
            // Добавляем группы с нулевым счётчиком (если связь была последней)
            foreach (var gId in groups)
                updatedGroupCounts.TryAdd(gId, 0);
        }

        return new DeleteLinkResult { Success = true, UpdatedGroupCounts = updatedGroupCounts };
    }

    /// <summary>
    /// Creates or updates a book. An existing book (Id &gt; 0) needs Write rights. OwnerId is then
    /// set to the caller in both cases, also for a book reached through shared rights. The caller's
    /// cached list is dropped so the change appears on the next read.
    /// </summary>
    public UserAddressBook Save(UserAddressBook addressBook, User currentUser)
    {
        ArgumentNullException.ThrowIfNull(addressBook);
        ArgumentNullException.ThrowIfNull(currentUser);
        if (addressBook.Id > 0)
        {
            CheckRights(addressBook.Id, currentUser, AccessType.Write);
        }

        addressBook.OwnerId = currentUser.Id;
        addressBook = _userAddressBookRepository.Save(addressBook);
        _cacheAddressBook.Delete(currentUser.Id);
        return addressBook;
    }

    /// <summary>
    /// Adds addresses taken from mail to the caller's first visible Other book, and does nothing
    /// when there is none. Each entry is parsed into a name and an address. Entries that are not
    /// valid emails are skipped without error.
    /// </summary>
    public void SaveLink(ICollection<string> linkEmails, User currentUser)
    {
        ArgumentNullException.ThrowIfNull(currentUser);
        ArgumentNullException.ThrowIfNull(linkEmails);
        var addressBook = GetUserAddressBooks(currentUser, UserAddressBookType.Other).FirstOrDefault();
        if (addressBook == null)
        {
            return;
        }
        foreach (var linkEmail in linkEmails)
        {
            var address = linkEmail;
            var name = linkEmail;
            var splits = linkEmail.ToLowerInvariantLocal().Split(Separator, StringSplitOptions.RemoveEmptyEntries);
            if (splits.Length >= 2)
            {
                var email = splits.Last();
                address = email.Replace("<", "").Replace(">", "");
                var parts = new List<string>(5);
                for (var i = 0; i < splits.Length - 1; i++)
                {
                    var item = splits[i];
                    if (string.IsNullOrWhiteSpace(item))
                    {
                        continue;
                    }
                    var chars = item.ToCharArray();
                    if (char.IsLetter(chars[0]))
                    {
                        chars[0] = char.ToUpperInvariant(chars[0]);
                    }
                    parts.Add(new string(chars));
                }

                name = string.Join(" ", parts).Replace("\"", "").TrimEnd();
            }

            if (address.Contains("@") && address.IsValidEmail())
            {
                var fromDb = _contactService.GetByEmail(address);
                ContactDetails contact = fromDb?.MapContactDetails();
                var link = new UserAddressBookLink
                {
                    Name = name,
                    Email = address,
                    OwnerId = currentUser.Id,
                    AddressBookId = addressBook.Id,
                    Contact = contact,
                    About = "from email links",
                };
                // An unknown address goes through FillOrAdd, which creates the contact and sets
                // ContactId and Name. A known one just copies the contact's fields onto the link.
                if (fromDb == null)
                {
                    contact = FillOrAdd(link, currentUser);
                }
                else
                {
                    FillLinkFromContact(link);
                    link.ContactId = contact.Id;
                }

                // A link is written only for contacts not bound to a user account. Favorites are
                // not touched on this path.
                if (!contact.UserId.HasValue)
                {
                    _userAddressBookRepository.SaveLink(link);
                }
            }
        }
    }

    /// <summary>
    /// Searches contacts. With a user, the contacts linked from the user's books, or from
    /// AddressBookIds when given, come first. A general contact search is added only while fewer
    /// than Size were found, so the result can hold more than Size items. Size defaults to 20 when
    /// zero or negative.
    /// </summary>
    public ICollection<Contact> Search(GetContactRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (request.Size <= 0)
        {
            request.Size = 20;
        }

        var searchContactRequest = new ContactSearchRequest
        {
            Query = request.Query,
            CustomerIds = request.CustomerIds,
            UseLike = _canLikeSearch,
            RoleIds = request.RoleIds,
            Offset = request.Offset,
            SortOrder = request.SortOrder,
            SortOrderField = request.SortOrderField,
            Size = request.Size,
            Ids = request.Ids,
            IsConcut = request.IsConCut,
            Email = request.Email,
            Phone = request.Phone,
            GroupIds = request.GroupIds,
            AllCustomerIds = request.AllCustomerIds,
            State = request.State,
        };

        var result = new List<Contact>();
        if (request.User != null)
        {
            var addressBooks = GetUserAddressBooks(request.User);
            var query = new UserAddressBookRequest
            {
                AddressBookIds = request.AddressBookIds ?? addressBooks.Select(x => x.Id).ToArray(),
                Query = request.Query,
                UseLike = _canLikeSearch,
                Size = request.Size,
                Offset = request.Offset,
                SortOrder = request.SortOrder,
                Email = request.Email,
                Phone = request.Phone,
                GroupIds = request.GroupIds,
                Ids = request.Ids?.ToArray(),
                SortOrderField = request.SortOrderField,
            };
            var userAddressBookLinks = _userAddressBookRepository.GetLinks(query);
            if (userAddressBookLinks.FastAny())
            {
                // The link query pages over links; the contacts for all returned links are loaded
                // in one call.
                result.AddRange(_contactService.GetByIds(userAddressBookLinks.Select(x => x.ContactId).ToList()));
            }

            // When no customers are given, the general search is limited to the customers
            // available to the user. Without a user it runs unrestricted by customer.
            if (searchContactRequest.CustomerIds == null)
            {
                var customerIds = _customersService.GetAvailableCustomers(request.User);
                searchContactRequest.CustomerIds = customerIds;
            }
        }

        if (result.Count < request.Size)
        {
            result.AddRange(_contactService.Search(searchContactRequest));
        }

        // Contacts bound to users get their first position and their user's CustomerId, looked up
        // in one batch each.
        var userIds = result.Where(c => c.UserId.HasValue).Select(c => c.UserId.Value).ToList();
        var positions = _userPositionsService.GetPositions(userIds);
        var users = _userService.GetByIds(userIds);
        foreach (var contact in result)
        {
            if (contact.UserId.HasValue && positions.TryGetValue(contact.UserId.Value, out var userPositions) && userPositions.Count > 0)
            {
                contact.Position = userPositions[0].Position;
            }
            var user = users.Where(u => u.Id == contact.UserId).FirstOrDefault();
            if(user != null)
            {
                contact.CustomerId = user.CustomerId;
            }
        }

        // Distinct relies on Contact's own equality. GetLinks later also de-duplicates by Id.
        return result.Distinct().ToList();
    }

    /// <summary>
    /// Returns a link after a Read rights check on its book; a missing link gives NotFound.
    /// </summary>
    public UserAddressBookLink GetLinkById(long id, User user)
    {
        var link = _userAddressBookRepository.GetLink(id);
        if (link == null)
        {
            throw new ApiException(ApiStatusCode.NotFound, message: $"Address book not found {id}");
        }

        CheckRights(link.AddressBookId, user, AccessType.Read);
        return link;
    }

    private ICollection<UserAddressBook> GetUserAddressBooks(User user, UserAddressBookType type)
    {
        // Filters the cached list by type, so books of that type shared with the user are
        // included.
        return GetUserAddressBooks(user).Where(x => x.Type == type).ToList();
    }

    /// <summary>
    /// Returns true when every distinct contact id is reachable by the user. Three sources are
    /// checked: a link in any visible book, then a group relation, then a user account in a
    /// customer available to the user. Each later source is queried only when the earlier ones left
    /// some id uncovered. An empty list returns true at the first check (0 &gt;= 0).
    /// </summary>
    public bool HasRights(ICollection<long> contactIds, User user)
    {
        ArgumentNullException.ThrowIfNull(contactIds);
        ArgumentNullException.ThrowIfNull(user);
        contactIds = contactIds.Distinct().ToList();
        var addressBooks = GetUserAddressBooks(user);
        var links = _userAddressBookRepository.GetLinkByContactIds(contactIds, addressBooks.Select(x => x.Id).ToList());
        var contactHs = new HashSet<long>(contactIds.Count);
        foreach (var item in links)
        {
            contactHs.Add(item.ContactId);
        }

        if (contactHs.Count >= contactIds.Count)
        {
            return true;
        }
        // Only the ids not already covered are sent to the group lookup.
        var ids = contactIds.Where(x => !contactHs.Contains(x)).ToList();
        var relations = _groupService.GetRelations(user, ids, EntityTypes.Contact);
        foreach (var relation in relations)
        {
            contactHs.Add(relation.EntityId);
        }
        if (contactHs.Count >= contactIds.Count)
        {
            return true;
        }
        // This last source is queried with all the ids, not just the uncovered ones; ids already
        // in the set are simply added again without effect.
        var customers = _customersService.GetAvailableCustomers(user);
        var users = _userService.GetByContactIds(contactIds);
        foreach (var findUser in users)
        {
            if (findUser.ContactId.HasValue)
            {
                if (customers.Contains(findUser.CustomerId))
                {
                    contactHs.Add(findUser.ContactId.Value);
                }
            }
        }
        if (contactHs.Count >= contactIds.Count)
        {
            return true;
        }
        return false;
    }

    public ICollection<UserAddressBookLink> GetContainsContactInAdBooks(ICollection<long> ids, string email, User user)
    {
        ArgumentNullException.ThrowIfNull(user);

        // 1. Загружаем адресные книги пользователя по переданным id: только те, что он вправе читать
        var addressBooks = GetUserAddressBooks(user)
            .Where(x => ids.Contains(x.Id) && (x.OwnerId == user.Id || _accessRightsService.HasRights(x.Id, user, EntityTypes.AddressBook, AccessType.Read)))
            .ToList();
        // Books that are not visible, or not readable by the caller, are dropped; when none remain
        // the answer is empty.
        if (addressBooks.Count == 0)
        {
            return new List<UserAddressBookLink>(0);
        }
        ids = addressBooks.Select(x => x.Id).ToList();

        // 2. Ищем все контакты по email
        var contacts = _contactService.Search(new ContactSearchRequest { Email = email });
        // All contacts with the email are matched, so one email can yield links for several
        // contacts.
        var contactIds = contacts.Select(x => x.Id).ToList();

        // 3. Ищем существующие связи «контакт → адресная книга»
        var existingLinks = _userAddressBookRepository.GetLinkByContactIds(contactIds, ids.ToList());

        // 4. Подготавливаем данные для синтетического формирования
        var customerIds = _customersService.GetAvailableCustomers(user);
        // The Favorite and Organization branches below only collect contact data. MapLinksExact
        // emits entries solely for the stored links, using this data to fill them, and adds no
        // link of its own.
        var favorites = GetUserFavorites(user);
        var contactResults = new List<Contact>();

        foreach (var book in addressBooks)
        {
            switch (book.Type)
            {
                // GetById runs once per favorite contact that matches the email.
                case UserAddressBookType.Favorite:
                    foreach (var contactId in contactIds)
                    {
                        if (favorites.ContainsKey(contactId))
                        {
                            contactResults.Add(_contactService.GetById(contactId));
                        }
                    }
                    break;
                // For the Organization book, the matching contacts are searched within the
                // customers available to the user.
                case UserAddressBookType.Organization:
                    var request = new ContactSearchRequest
                    {
                        IsConcut = true,
                        CustomerIds = customerIds,
                        Ids = contactIds,
                    };
                    contactResults.AddRange(_contactService.Search(request));
                    break;
            }
        }

        // Duplicates and nulls are dropped before ToDictionary, which would throw on a repeated
        // Id.
        contactResults = contactResults.Where(c => c != null).GroupBy(c => c.Id).Select(g => g.First()).ToList();
        var contactsById = contactResults.ToDictionary(c => c.Id);

        return MapLinksExact(existingLinks, favorites, contactsById);
    }

    /// <summary>
    /// Number of links the request matches over all pages: the GetLinks search without paging.
    /// </summary>
    public long GetCountLinks(AddressBookRequestData request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // GetLinks writes back into its request (Count, ContactIds, GroupIds, RoleIds,
        // AllCustomerIds). The copy keeps those writes off the caller's object, while Offset 0 and
        // Count int.MaxValue let the search return every match.
        var allPages = new AddressBookRequestData
        {
            User = request.User,
            Timestamp = request.Timestamp,
            Ids = request.Ids,
            CustomerIds = request.CustomerIds,
            AllCustomerIds = request.AllCustomerIds,
            ContactIds = request.ContactIds,
            RoleIds = request.RoleIds,
            GroupIds = request.GroupIds,
            Like = request.Like,
            Email = request.Email,
            Phone = request.Phone,
            OrderField = request.OrderField,
            SortOrder = request.SortOrder,
            AllowSyntheticInExactMode = request.AllowSyntheticInExactMode,
            Offset = 0,
            Count = int.MaxValue
        };
        return GetLinks(allPages).Count;
    }

    /// <summary>
    /// Returns the entries for one page of an address-book listing. PrepareUserAddressBookRequest
    /// checks rights and rewrites the request. GetContactRequest must run after it, so the contact
    /// search sees the rewritten ContactIds, RoleIds and AllCustomerIds. The stored links are then
    /// merged with a contact search and mapped either to real links only or to real plus synthetic
    /// entries.
    /// </summary>
    public ICollection<UserAddressBookLink> GetLinks(AddressBookRequestData request)
    {
        var user = request.User;
        var favorites = GetUserFavorites(user);
        var userAddressBookRequest = PrepareUserAddressBookRequest(request, favorites);
        var contactRequest = GetContactRequest(request, userAddressBookRequest);
        var contacts = new List<Contact>();
        var exactLinks = _userAddressBookRepository.GetLinks(userAddressBookRequest);
        var hasExactLinks = exactLinks.FastAny();
        var hasTextQuery = !string.IsNullOrWhiteSpace(request.Like);
        // With no contact ids, the contact search scope is chosen here. A Favorite book adds the
        // favorite ids. An Organization book, a customer filter, or a text query over anything but
        // exactly one book searches the available customers. Otherwise the search needs stored
        // links or a group filter, and is narrowed to the contacts of those links.
        if (!request.ContactIds.FastAny())
        {
            if (userAddressBookRequest.AddressBookType == UserAddressBookType.Favorite && favorites.FastAny())
            {
                contactRequest.Ids ??= new List<long>();
                var favoriteIds = favorites.Keys.ToList();
                contactRequest.Ids.AddRange(favoriteIds);
            }
            else if (userAddressBookRequest.AddressBookType == UserAddressBookType.Organization
                || request.CustomerIds.FastAny()
                || (!string.IsNullOrWhiteSpace(userAddressBookRequest.Query) && request.Ids?.Length != 1))
            {
                // Requested customers are intersected with the available ones. For example,
                // requested [1, 4] and available [1, 2] leave [1].
                var customers = _customersService.GetAvailableCustomers(user);
                if (request.CustomerIds.FastAny())
                {
                    customers = request.CustomerIds.Intersect(customers).ToList();
                }

                contactRequest.IsConCut = true;
                contactRequest.CustomerIds = customers;
            }
            else if (!exactLinks.FastAny() && !request.GroupIds.FastAny())
            {
                // No links and no group filter means nothing can match, so the result is empty.
                return new List<UserAddressBookLink>(0);
            }
            else
            {
                contactRequest.Ids = exactLinks.Select(x => x.ContactId).ToList();
            }

            // A request for one book that is not Organization returns empty when no contact ids
            // remain to search for.
            if (userAddressBookRequest.AddressBookType != UserAddressBookType.Organization && !contactRequest.Ids.FastAny())
            {
                if (request.Ids?.Length == 1)
                {
                    return new List<UserAddressBookLink>(0);
                }
            }

            // A group filter replaces any id filter, so the search runs over the group's contacts
            // rather than the linked ones.
            if (request.GroupIds.FastAny())
            {
                contactRequest.Ids = null;
            }

            // GetContactRequest sets no User, so Search skips its link lookup and runs only the
            // contact search plus position and customer enrichment. Search returns a List, so the
            // cast keeps the result.
            contacts = Search(contactRequest) as List<Contact>;
        }
        else
        {
            // Explicit contact ids, set directly or from an email, phone or favorites lookup, go
            // straight to the contact service, limited to active contacts and to the requested
            // Timestamp.
            var searchContactRequests = new ContactSearchRequest
            {
                Ids = request.ContactIds,
                Query = request.Like,
                Offset = request.Offset,
                SortOrder = request.SortOrder,
                SortOrderField = request.OrderField,
                Size = request.Count ?? 20,
                RoleIds = request.RoleIds,
                GroupIds = request.GroupIds,
                UseLike = _canLikeSearch,
                State = ContactState.Active,
                Timestamp = request.Timestamp,
            };
            if (userAddressBookRequest.AddressBookType == UserAddressBookType.Organization)
            {
                var customers = _customersService.GetAvailableCustomers(user);
                if (request.CustomerIds.FastAny())
                {
                    customers = request.CustomerIds.Intersect(customers).ToList();
                }

                searchContactRequests.CustomerIds = customers;
                contactRequest.CustomerIds = customers;
            }

            contacts = _contactService.Search(searchContactRequests);
        }

        // Contacts that have a stored link but were missed by the search are loaded and appended,
        // so every stored link can be matched to a contact.
        var exactIds = exactLinks.Select(x => x.ContactId).ToList();
        if (exactIds.FastAny() && contacts != null)
        {
            var idsToLoad = exactIds.Except(contacts.Select(x => x.Id)).ToList();
            contacts.AddRange(_contactService.GetByIds(idsToLoad));
        }

        var books = GetUserAddressBooks(user);
        UserAddressBook favoriteBook = null;
        UserAddressBook organization = null;
        var personalBook = default(UserAddressBook);
        var addressBookTypes = new Dictionary<long, UserAddressBookType>();
        // Books are not filtered by owner here. When several books share a type, the last one in
        // the list is the one kept for the synthetic cards.
        foreach (var book in books)
        {
            addressBookTypes[book.Id] = book.Type;
            switch (book.Type)
            {
                case UserAddressBookType.Favorite:
                    favoriteBook = book;
                    break;
                case UserAddressBookType.Private:
                    personalBook = book;
                    break;
                case UserAddressBookType.Organization:
                    organization = book;
                    break;
            }
        }

        // Контакты могут попадать в выдачу от разных фильтров/поиска (атрибуты карточки,
        // query/email/phone): их надо дедуплицировать, иначе один контакт породит несколько строк.
        contacts = contacts?.Where(c => c != null).GroupBy(c => c.Id).Select(g => g.First()).ToList();
        var contactsById = contacts.ToDictionary(c => c.Id);
        var isInbox = userAddressBookRequest.AddressBookType == UserAddressBookType.Organization;
        var isFavorites = userAddressBookRequest.AddressBookType == UserAddressBookType.Favorite;
        var hasGroupIds = request.GroupIds.FastAny();
        // A request counts as exact when it names books or contacts, an email or phone, or is a
        // Favorites view. Only exact requests without the other triggers are mapped from stored
        // links alone.
        var hasExactFilter = request.Ids.FastAny()
                             || request.ContactIds.FastAny()
                             || !string.IsNullOrWhiteSpace(request.Email)
                             || !string.IsNullOrWhiteSpace(request.Phone)
                             || isFavorites;
        // Synthetic entries are allowed in exact mode only when the caller asks for them, passes
        // contact ids, and no stored link was found.
        var hasAllowedSyntheticExactRequest = request.AllowSyntheticInExactMode && request.ContactIds.FastAny() && !hasExactLinks;
        List<UserAddressBookLink> result;
        // Example: a request for one Other book with no query, groups or contact ids is exact and
        // goes to MapLinksExact, returning only real links. A request with no book ids goes to
        // MapContacts, which also emits synthetic cards.
        if (isInbox || hasGroupIds || !hasExactFilter || hasAllowedSyntheticExactRequest || isFavorites || hasTextQuery)
        {
            var allUserIds = contacts.Where(c => c.UserId.HasValue)
                .Select(c => c.UserId.Value).Distinct().ToList();
            var positions = _userPositionsService.GetPositions(allUserIds);
            result = MapContacts(contacts, favorites, exactLinks, organization, favoriteBook, positions, addressBookTypes, true);
        }
        else
        {
            result = MapLinksExact(exactLinks, favorites, contactsById);
        }

        // Отмечаем контакты, которые есть в личной адресной книге текущего пользователя.
        if (personalBook != null)
        {
            // Only contacts with stored links in the requested scope are checked against the
            // Private book; contacts found by search alone are not marked.
            var personalLinks = _userAddressBookRepository.GetLinkByContactIds(exactIds, [personalBook.Id])
                .ToDictionary(x => x.ContactId);
            if (personalLinks.FastAny())
            {
                foreach (var userAddressBookLink in result)
                {
                    var contactId = userAddressBookLink.Contact.Id;
                    if (personalLinks.ContainsKey(contactId))
                    {
                        // In the Favorites view the entry takes the Private link's Id, replacing
                        // for example a synthetic negative one.
                        if (isFavorites)
                        {
                            userAddressBookLink.Id = personalLinks[contactId].Id;
                        }
                        userAddressBookLink.IsPersonal = true;
                    }
                }
            }
        }

        // Прикладываем группы, в которых состоит контакт
        var contactIds = result.Select(x => x.ContactId).ToList();
        // When any relation exists, every entry gets its contact's distinct group ids, or null
        // when it has none. When no relation exists at all, GroupIds stay as mapped.
        var relations = _groupService.GetRelations(user, contactIds, EntityTypes.Contact)?
          .GroupBy(x => x.EntityId).ToArray();
        if (relations.FastAny())
        {
            foreach (var userAddressBookLink in result)
            {
                var ids = relations.FirstOrDefault(x => x.Key == userAddressBookLink.Contact.Id)?.Select(x => x.GroupId).Distinct().ToList();
                userAddressBookLink.GroupIds = ids;
            }
        }
        return result;
    }

    private static GetContactRequest GetContactRequest(AddressBookRequestData request, UserAddressBookRequest userAddressBookRequest)
    {
        // Size falls back to 20, although PrepareUserAddressBookRequest has already set Count when
        // it was missing.
        return new GetContactRequest
        {
            AddressBookIds = userAddressBookRequest.AddressBookIds,
            Query = request.Like,
            RoleIds = request.RoleIds,
            Size = request.Count ?? 20,
            Offset = request.Offset,
            SortOrder = request.SortOrder,
            SortOrderField = request.OrderField,
            Ids = request.ContactIds,
            GroupIds = request.GroupIds,
            Email = request.Email,
            Phone = request.Phone,
            AllCustomerIds = request.AllCustomerIds,
            State = ContactState.Active
        };
    }

    /// <summary>
    /// Turns the request data into a link query and rewrites the request for the contact search. It
    /// checks Read rights on every requested book and auto-fills groups for wide requests. It also
    /// resolves email or phone into contact ids, defaults Count to 20, and expands a Favorites
    /// view. Group rights are then checked, and FilterRoleAll runs last.
    /// </summary>
    private UserAddressBookRequest PrepareUserAddressBookRequest(AddressBookRequestData request, Dictionary<long, UserFavorite> favorites)
    {
        var user = request.User;
        var ids = request.Ids;
        UserAddressBookType? addressBookType = default;
        var types = new List<UserAddressBookType>();
        if (request.Ids.FastAny())
        {
            foreach (var id in request.Ids)
            {
                var addressBook = CheckRights(id, user, AccessType.Read);

                // The book type is recorded only for a single-book request; GetLinks uses it to
                // tell the Organization and Favorites views apart.
                if (request.Ids.Length == 1)
                {
                    addressBookType = addressBook.Type;
                }

                types.Add(addressBook.Type);
            }

            // When four or more book ids are requested and no group filter is given, all of the
            // user's contact groups become the filter. This sends GetLinks down the group path and
            // the MapContacts mapping. Duplicate ids count toward the four.
            if (!request.GroupIds.FastAny() && types.Count >= 4)
            {
                request.GroupIds = _groupService.Get(new()
                {
                    User = user,
                    EntityTypes = EntityTypes.Contact,
                }).Select(x => x.Id).ToList();
            }
        }

        if (!string.IsNullOrWhiteSpace(request.Email))
        {
            var contacts = _contactService.Search(new ContactSearchRequest { Email = request.Email });
            request.ContactIds = contacts.Select(x => x.Id).ToList();
        }
        else if (!string.IsNullOrWhiteSpace(request.Phone))
        {
            var contacts = _contactService.Search(new ContactSearchRequest { Phone = request.Phone });
            request.ContactIds = contacts.Select(x => x.Id).ToList();
        }

        var count = request.Count;
        if (!count.HasValue)
        {
            count = 20;
            request.Count = count;
        }

        // A single Favorite book with favorites widens the link query to all of the user's books
        // and to the favorite contact ids, so stored links for favorites are found wherever they
        // live.
        if (addressBookType == UserAddressBookType.Favorite && favorites.FastAny()
            && !request.ContactIds.FastAny())
        {
            ids = GetUserAddressBooks(user).Select(x => x.Id).ToArray();
            request.ContactIds = favorites.Select(x => x.Key).ToList();
        }

        var userAddressBookRequest = new UserAddressBookRequest
        {
            AddressBookIds = ids,
            Query = request.Like,
            UseLike = _canLikeSearch,
            Offset = request.Offset,
            Size = request.Count.Value,
            SortOrder = request.SortOrder,
            SortOrderField = request.OrderField,
            Ids = request.ContactIds?.ToArray(),
            Email = request.Email,
            Phone = request.Phone,
            User = request.User,
            GroupIds = request.GroupIds,
            AddressBookType = addressBookType,
        };

        // Group rights are checked after the auto-fill above, so auto-filled groups are checked
        // too; a failure gives NotAcceptable.
        if (request.GroupIds.FastAny() && !_groupService.HasRights(request.GroupIds, user))
        {
            throw new ApiException(ApiStatusCode.NotAcceptable,
                message: $"User {user.Id} does not have access rights to group {string.Join(",", request.GroupIds)}");
        }

        // FilterRoleAll runs after the link query is built, which carries no roles. Only the later
        // contact request sees the rewritten roles.
        FilterRoleAll(request);
        return userAddressBookRequest;
    }

    /// <summary>
    /// Returns a contact id for an email. An existing contact is returned directly when it belongs
    /// to a user whose root customer matches the caller's. In every other case a link is saved in
    /// the caller's Other book, and the contact it resolved is returned.
    /// </summary>
    public long EnsureContact(Contact query, User user)
    {
        ArgumentNullException.ThrowIfNull(query);
        ArgumentNullException.ThrowIfNull(user);
        var contact = _contactService.GetByEmail(query.Email);
        if (contact != null)
        {
            if (contact.UserId.HasValue)
            {
                var contactUser = _userService.Get(contact.UserId.Value);
                var customer = _customersService.GetRootCustomer(contactUser.CustomerId);
                var userCustomer = _customersService.GetRootCustomer(user.CustomerId);
                if (customer != null && customer.Id == userCustomer?.Id)
                {
                    return contact.Id;
                }
            }
        }

        // This link has IsFavorite false, so SaveLink also runs the favorites removal for the
        // contact.
        var link = SaveLink(new UserAddressBookLink { Email = query.Email, Name = query.FullName, About = "from events" }, user);
        return link.ContactId;
    }

    /// <summary>
    /// Finds a book among those visible to the user, giving NotFound otherwise, then checks access.
    /// The book is returned so callers can read its Type and OwnerId.
    /// </summary>
    private UserAddressBook CheckRights(long id, User currentUser, AccessType accessType)
    {
        var data = GetUserAddressBooks(currentUser).FirstOrDefault(x => x.Id == id);
        if (data == null)
        {
            throw new ApiException(ApiStatusCode.NotFound, message: $"Address book id {id} not found");
        }

        CheckRights(data, currentUser, accessType);
        return data;
    }

    private void CheckRights(UserAddressBook data, User currentUser, AccessType accessType = AccessType.All)
    {
        // The owner always passes without asking the access service. Others need the requested
        // access type, which defaults to All; a failure gives NotAcceptable.
        if (data.OwnerId != currentUser.Id && !_accessRightsService.HasRights(data.Id, currentUser, EntityTypes.AddressBook, accessType))
        {
            throw new ApiException(ApiStatusCode.NotAcceptable);
        }
    }

    /// <summary>
    /// Returns the user's favorite contacts keyed by contact id, from the cache or from the
    /// repository. Both SaveLink and DeleteLink clear this cache entry.
    /// </summary>
    private Dictionary<long, UserFavorite> GetUserFavorites(User currentUser)
    {
        var userId = currentUser.Id;
        var cacheKey = $"ufk_{userId}";
        var favorites = _userFavoriteContacts[cacheKey];
        if (favorites == null)
        {
            favorites = _userFavoriteRepository.Get(userId, EntityTypes.Contact).ToDictionary(x => x.EntityId);
            // The loaded map is cached with a lifetime argument of 2, much shorter than the book
            // cache.
            _userFavoriteContacts.SetValue(cacheKey, favorites, 2);
        }

        return favorites;
    }

    /// <summary>
    /// Splits the requested roles. Customer-type roles turn into a customer filter, other roles
    /// that have a CustomerId stay as roles, and roles without a CustomerId, or not returned by
    /// GetRoles, are dropped. Example: role 1 of type Customer for customer 10, role 2 of another
    /// type for customer 10, and role 3 with no customer give RoleIds [2] and AllCustomerIds [10].
    /// </summary>
    private void FilterRoleAll(AddressBookRequestData request)
    {
        if (request.RoleIds.FastAny())
        {
            var customerIds = new List<int>();
            var roles = _roleService.GetRoles(request.RoleIds);
            var roleIds = new List<long>();
            foreach (var role in roles)
            {
                if (role.CustomerId.HasValue)
                {
                    if (role.Type == RoleType.Customer)
                    {
                        customerIds.Add(role.CustomerId.Value);
                    }
                    else
                    {
                        roleIds.Add(role.Id);
                    }
                }
            }

            request.RoleIds = roleIds;
            // AllCustomerIds is overwritten only when at least one customer role was found.
            if (customerIds.FastAny())
            {
                request.AllCustomerIds = customerIds;
            }
        }
    }

    /// <summary>
    /// Maps stored links to result entries, one per ContactId, with the first link in input order
    /// winning; null links are skipped. A link whose contact was loaded gets that contact's data.
    /// Otherwise details are built from the link itself.
    /// </summary>
    private static List<UserAddressBookLink> MapLinksExact(
        List<UserAddressBookLink> links,
        Dictionary<long, UserFavorite> favorites,
        Dictionary<long, Contact> contactsById)
    {
        if (!links.FastAny())
        {
            return new List<UserAddressBookLink>(0);
        }

        var result = new List<UserAddressBookLink>(links.Count);
        var seen = new HashSet<long>();
        foreach (var link in links)
        {
            if (link == null || !seen.Add(link.ContactId)) continue;

            Contact contact = null;
            if (contactsById != null && contactsById.TryGetValue(link.ContactId, out var foundContact))
            {
                contact = foundContact;
                MapContact(link, contact);
            }
            else
            {
                // The link's own details object is reused and changed in place when present.
                var details = link.Contact ?? new ContactDetails();
                if (details.Id == 0 && link.ContactId != 0)
                {
                    details.Id = link.ContactId;
                }
                // The full name is built from Surname, FirstName and MiddleName, with Name used
                // only when all three are blank. For example, Surname "Lee" and FirstName "Ann"
                // give "Lee Ann".
                if (string.IsNullOrWhiteSpace(details.FullName))
                {
                    var nameParts = new List<string>(3);
                    if (!string.IsNullOrWhiteSpace(link.Surname)) nameParts.Add(link.Surname);
                    if (!string.IsNullOrWhiteSpace(link.FirstName)) nameParts.Add(link.FirstName);
                    if (!string.IsNullOrWhiteSpace(link.MiddleName)) nameParts.Add(link.MiddleName);
                    if (!nameParts.FastAny() && !string.IsNullOrWhiteSpace(link.Name)) nameParts.Add(link.Name);
                    details.FullName = string.Join(" ", nameParts.Where(p => !string.IsNullOrWhiteSpace(p)));
                }

                if (string.IsNullOrWhiteSpace(details.Email))
                {
                    details.Email = link.Email;
                }
                MapContact(link, details);
            }

            // Favorite state is recomputed from the favorites map, overriding what was stored on
            // the link.
            link.IsFavorite = favorites != null && favorites.ContainsKey(link.ContactId);
            link.Name = ResolveDisplayName(link, contact);
            result.Add(link);
        }

        return result;
    }

    private List<UserAddressBookLink> MapContacts(
        List<Contact> contacts,
        Dictionary<long, UserFavorite> favorites,
        List<UserAddressBookLink> links,
        UserAddressBook organization,
        UserAddressBook favoriteBook,
        Dictionary<long, List<UserPositionItem>> positions,
        IReadOnlyDictionary<long, UserAddressBookType> addressBookTypes,
        bool emitSyntheticFallbacks = true)
    {
        // Maps contacts to entries, one per distinct non-zero contact id. A contact with stored
        // links yields one chosen real link. A contact without links yields a synthetic card whose
        // Id is the negated contact id, unless synthetic fallbacks are turned off. The only caller
        // here passes true.
        var result = new List<UserAddressBookLink>(contacts.Count);

        // ---- 1) Один батч запросов вместо N×запросы в цикле ----
        var userIds = contacts
            .Where(c => c.UserId.HasValue)
            .Select(c => c.UserId.Value)
            .Distinct()
            .ToList();

        // Users are loaded once for all contacts; customers are still fetched per synthetic
        // organization card.
        var userById = _userService.GetByIds(userIds).ToDictionary(x => x.Id);

        // Линки, сгруппированные по ContactId
        var linksByContactId = links
            .GroupBy(x => x.ContactId)
            .ToDictionary(x => x.Key, x => x.ToList());

        // ---- 2) Проходим контакты ----
        var mappedContactIds = new HashSet<long>();
        foreach (var contact in contacts)
        {
            if (contact == null || contact.Id == 0) continue;
            if (!mappedContactIds.Add(contact.Id)) continue;

            var isFavorite = favorites.ContainsKey(contact.Id);

            // Every stored link of the contact gets the contact's data, but only the preferred one
            // is emitted.
            if (linksByContactId.TryGetValue(contact.Id, out var existingLinks) && existingLinks.FastAny())
            {
                foreach (var existingLink in existingLinks)
                {
                    existingLink.IsFavorite = isFavorite;
                    MapContact(existingLink, contact);
                }

                // если уже были линки, выбираем один «результат»
                var primaryLink = SelectPreferredLink(existingLinks, addressBookTypes);
                if (primaryLink != null)
                {
                    primaryLink.IsFavorite = isFavorite;
                    // The chosen link is personal if any of the contact's links is. Its GroupIds
                    // become the union of all their group ids, or stay as they were when that
                    // union is empty.
                    primaryLink.IsPersonal = existingLinks.Any(x => x.IsPersonal) || primaryLink.IsPersonal;

                    var groupIds = existingLinks
                        .SelectMany(x => x.GroupIds ?? Enumerable.Empty<long>())
                        .Distinct()
                        .ToList();
                    primaryLink.GroupIds = groupIds.Count > 0 ? groupIds : primaryLink.GroupIds;
                    primaryLink.Name = ResolveDisplayName(primaryLink, contact);
                    result.Add(primaryLink);
                }
                continue;
            }

            if (!emitSyntheticFallbacks)
            {
                continue;
            }

            // ↓ Только если НЕ было явного link — синтетический fallback
            if (organization != null)
            {
                // Contacts not bound to a user skip the organization card and fall through to the
                // favorite or minimal card.
                if (contact.UserId.HasValue)
                {
                    // У организации — по одной синтетической карточке на сотрудника. position берём из
                    // переданного набора; для сотрудника вне набора — null.
                    string organizationPosition = null;
                    if (positions.TryGetValue(contact.UserId.Value, out var userPositions) && userPositions != null)
                    {
                        // Example: positions "Dev" and "Lead" give "Dev,Lead". Setting Position
                        // after MapContact makes this value replace the contact's own.
                        organizationPosition = string.Join(",", userPositions.Select(i => i.Position));
                    }

                    // Example: contact 42 with organization book 7 gives Id -42 and AddressBookId
                    // 7. A negative Id never collides with stored link ids in the same response.
                    var newConnection = new UserAddressBookLink
                    {
                        AddressBookId = organization.Id,
                        ContactId = contact.Id,
                        Id = -contact.Id,
                        IsFavorite = isFavorite,
                    };
                    MapContact(newConnection, contact);
                    newConnection.Contact.Position = organizationPosition;

                    // Resolve Departments (Role organization-type names) and Company for the organization card.
                    if (userById.TryGetValue(contact.UserId.Value, out var matchedUser))
                    {
                        var customerForUser = _customersService.GetById(matchedUser.CustomerId);
                        if (customerForUser != null)
                        {
                            newConnection.Contact.Company = customerForUser.Company;
                        }

                        if (matchedUser.Roles.FastAny())
                        {
                            // Only roles of type Group become departments; a user with no roles
                            // keeps the departments MapContact set.
                            newConnection.Contact.Departments = matchedUser.Roles
                                .Where(r => r.Type == RoleType.Group)
                                .Select(r => r.Name)
                                .Select(r => new DepartmentModel { Name = r })
                                .ToArray();
                        }
                    }

                    newConnection.Name = ResolveDisplayName(newConnection, contact);
                    result.Add(newConnection);
                    continue;
                }
            }

            // Favorite contacts without a stored link appear as cards of the Favorite book, with
            // IsFavorite set.
            if (isFavorite && favoriteBook != null)
            {
                // ---- Избранный контакт — карточка в избранном ----
                var favConnection = new UserAddressBookLink
                {
                    AddressBookId = favoriteBook.Id,
                    ContactId = contact.Id,
                    Id = -contact.Id,
                    IsFavorite = true,
                };
                MapContact(favConnection, contact);
                favConnection.Name = ResolveDisplayName(favConnection, contact);
                result.Add(favConnection);
            }
            else
            {
                // ---- Минимальный fallback ----
                var synthetic = new UserAddressBookLink
                {
                    ContactId = contact.Id,
                    Id = -contact.Id,
                    IsFavorite = isFavorite,
                };
                // The minimal card has AddressBookId 0, because it belongs to no known book.
                MapContact(synthetic, contact);
                synthetic.Name = ResolveDisplayName(synthetic, contact);
                result.Add(synthetic);
            }
        }

        return result;
    }

    /// <summary>
    /// Chooses the link to show for a contact. The order is highest book priority, then newest
    /// Timestamp (a null counts as oldest), then lowest Id. Example: a newer link in an Other book
    /// (100) loses to an older one in the Private book (300). Two Other links with equal timestamps
    /// resolve to the smaller Id.
    /// </summary>
    private static UserAddressBookLink SelectPreferredLink(
        List<UserAddressBookLink> links,
        IReadOnlyDictionary<long, UserAddressBookType> addressBookTypes)
    {
        if (links == null || !links.FastAny())
        {
            return null;
        }

        return links
            .OrderByDescending(link => GetAddressBookPriority(link, addressBookTypes))
            .ThenByDescending(link => link.Timestamp ?? DateTime.MinValue)
            .ThenBy(link => link.Id)
            .FirstOrDefault();
    }

    private static int GetAddressBookPriority(
        UserAddressBookLink link,
        IReadOnlyDictionary<long, UserAddressBookType> addressBookTypes)
    {
        if (link == null)
        {
            return 0;
        }

        // An unknown book id, or a type missing from the priority map such as Group, gets the
        // Other weight of 100. A null link gets 0.
        if (addressBookTypes != null
            && addressBookTypes.TryGetValue(link.AddressBookId, out var type)
            && AddressBookPriorities.TryGetValue(type, out var priority))
        {
            return priority;
        }

        return AddressBookPriorities[UserAddressBookType.Other];
    }

    private static string ResolveDisplayName(UserAddressBookLink link, Contact contact)
    {
        if (link != null && !string.IsNullOrWhiteSpace(link.Name) && !link.Name.IsValidEmail())
        {
            return link.Name;
        }

        var contactName = contact?.GetFullName();
        if (!string.IsNullOrWhiteSpace(contactName) && !contactName.IsValidEmail())
        {
            return contactName;
        }

        var contactDetailsFullName = link?.Contact?.FullName;
        if (!string.IsNullOrWhiteSpace(contactDetailsFullName) && !contactDetailsFullName.IsValidEmail())
        {
            return contactDetailsFullName;
        }

        var email = contact?.Email;
        if (!string.IsNullOrWhiteSpace(email))
        {
            return email;
        }

        email = link?.Contact?.Email ?? link?.Email;
        if (!string.IsNullOrWhiteSpace(email))
        {
            return email;
        }

        return link?.Name ?? string.Empty;
    }

    private static void MapContact(UserAddressBookLink item, Contact contact)
    {
        // Builds fresh details from the contact, then lets each non-blank link field override
        // them. The link's stored edits win over the shared contact record.
        item.Contact = contact.MapContactDetails();
        var connection = item.Contact;
        if (!string.IsNullOrWhiteSpace(item.Email))
        {
            connection.Email = item.Email;
        }

        if (!string.IsNullOrWhiteSpace(item.About))
        {
            connection.About = item.About;
        }

        if (!string.IsNullOrWhiteSpace(item.Position))
        {
            connection.Position = item.Position;
        }

        if (!string.IsNullOrWhiteSpace(item.Address))
        {
            connection.Address = item.Address;
        }

        if (!string.IsNullOrWhiteSpace(item.Company))
        {
            connection.Company = item.Company;
        }

        if (!string.IsNullOrWhiteSpace(item.Department))
        {
            connection.Department = item.Department;
        }

        if (item.Timestamp.HasValue)
        {
            connection.Timestamp = item.Timestamp;
        }

        if (item.CreatedAt.HasValue)
        {
            connection.CreatedAt = item.CreatedAt;
        }

        // A value starting with '{' is read as the JSON container written by FillLinkFromContact.
        // A container that parses to null, or plain text, is split on commas into work phones, so
        // "111,222" gives ["111", "222"].
        if (!string.IsNullOrWhiteSpace(item.PhoneNumbers))
        {
            if (item.PhoneNumbers.StartsWith('{'))
            {
                var container = JsonConvert.DeserializeObject<UserAddressBookLinkContactContainer>(item.PhoneNumbers);
                if (container != null)
                {
                    connection.WorkPhone = container.WorkPhone;
                    connection.MobilePhone = container.MobilePhone;
                }
                else
                {
                    connection.WorkPhone = item.PhoneNumbers.Split(",");
                }
            }
            else
            {
                connection.WorkPhone = item.PhoneNumbers.Split(",");
            }
        }

        if (!string.IsNullOrWhiteSpace(item.FirstName))
        {
            connection.FirstName = item.FirstName;
        }

        if (!string.IsNullOrWhiteSpace(item.MiddleName))
        {
            connection.MiddleName = item.MiddleName;
        }

        if (!string.IsNullOrWhiteSpace(item.Surname))
        {
            connection.Surname = item.Surname;
        }

        if (!string.IsNullOrWhiteSpace(item.LocalPhone))
        {
            connection.LocalPhone = item.LocalPhone;
        }

        if (item.BirthDate.HasValue)
        {
            connection.BirthDate = item.BirthDate;
        }

        // Values flow the other way here: a link missing a Name, Timestamp or CreatedAt takes it
        // from the contact.
        if (string.IsNullOrWhiteSpace(item.Name))
        {
            item.Name = contact.GetFullName();
        }

        if (!item.Timestamp.HasValue)
        {
            item.Timestamp = contact.Timestamp;
        }

        if (!item.CreatedAt.HasValue)
        {
            item.CreatedAt = contact.CreatedAt;
        }
    }

    private static void MapContact(UserAddressBookLink item, ContactDetails contact)
    {
        // Unlike the Contact overload, the given details object is used and changed in place, so
        // the caller's object receives the link's overrides. Timestamp and CreatedAt are not
        // touched.
        item.Contact = contact;
        if (!string.IsNullOrWhiteSpace(item.Email))
        {
            item.Contact.Email = item.Email;
        }

        if (!string.IsNullOrWhiteSpace(item.About))
        {
            item.Contact.About = item.About;
        }

        if (!string.IsNullOrWhiteSpace(item.Position))
        {
            item.Contact.Position = item.Position;
        }

        if (!string.IsNullOrWhiteSpace(item.Address))
        {
            item.Contact.Address = item.Address;
        }

        if (!string.IsNullOrWhiteSpace(item.Company))
        {
            item.Contact.Company = item.Company;
        }

        if (!string.IsNullOrWhiteSpace(item.Department))
        {
            item.Contact.Department = item.Department;
        }

        if (!string.IsNullOrWhiteSpace(item.PhoneNumbers))
        {
            if (item.PhoneNumbers.StartsWith('{'))
            {
                var container = JsonConvert.DeserializeObject<UserAddressBookLinkContactContainer>(item.PhoneNumbers);
                if (container != null)
                {
                    item.Contact.WorkPhone = container.WorkPhone;
                    item.Contact.MobilePhone = container.MobilePhone;
                }
                else
                {
                    item.Contact.WorkPhone = item.PhoneNumbers.Split(",");
                }
            }
            else
            {
                item.Contact.WorkPhone = item.PhoneNumbers.Split(",");
            }
        }

        if (!string.IsNullOrWhiteSpace(item.FirstName))
        {
            item.Contact.FirstName = item.FirstName;
        }

        if (!string.IsNullOrWhiteSpace(item.MiddleName))
        {
            item.Contact.MiddleName = item.MiddleName;
        }

        if (!string.IsNullOrWhiteSpace(item.Surname))
        {
            item.Contact.Surname = item.Surname;
        }

        if (!string.IsNullOrWhiteSpace(item.LocalPhone))
        {
            item.Contact.LocalPhone = item.LocalPhone;
        }

        if (item.BirthDate.HasValue)
        {
            item.Contact.BirthDate = item.BirthDate;
        }

        if (string.IsNullOrWhiteSpace(item.Name))
        {
            item.Name = contact.GetFullName();
        }
    }

    /// <summary>
    /// Lists the books a CardDAV principal can browse. A principal that is not a CardDavPrincipal
    /// with a user gives BadRequest. Each of the user's contact groups is added as a pseudo-book of
    /// type Group, whose Id is the group id and whose Prefix is "g-".
    /// </summary>
    public List<IAddressBook> GetAddressBooks(ICardDavPrincipal principal)
    {
        var user = (principal as CardDavPrincipal)?.User;
        if (user == null)
        {
            throw new ApiException(ApiStatusCode.BadRequest, message: "User not found");
        }

        var addressBooks = GetUserAddressBooks(user);

        var groups = _groupService.Get(new()
        {
            User = user,
            EntityTypes = EntityTypes.Contact
        });
        // Copying into a new list keeps the group entries out of the cached list that
        // GetUserAddressBooks hands out.
        if (groups.Count == 0)
        {
            return new List<IAddressBook>(addressBooks);
        }

        // Добавляем группы как отдельные address book для визита карточек.
        var result = new List<UserAddressBook>(addressBooks);
        foreach (var group in groups)
        {
            var groupBook = new UserAddressBook
            {
                Id = group.Id,
                Color = group.Color,
                Name = group.Name,
                Type = UserAddressBookType.Group,
                Prefix = "g-",
                OwnerId = user.Id,
            };
            result.Add(groupBook);
        }

        return new List<IAddressBook>(result);
    }

    /// <summary>
    /// Returns one page of cards for a CardDAV book. Only UserAddressBook instances are served;
    /// anything else yields an empty response. Links are read as the book's owner, not as the
    /// requesting principal, sorted by id with a default page of 1000.
    /// </summary>
    public AddressBookCardResponse GetCards(AddressBookCardRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        const int defaultBatch = 1000;
        var items = new List<ICard>();
        var response = new AddressBookCardResponse
        {
            Items = items
        };

        var addressBook = request.AddressBook;
        var safeEtag = request.Etag;
        var safeCount = request.Count;

        if (addressBook is not UserAddressBook ab)
        {
            return response;
        }

        // The owner is resolved from the book, so rights checks in GetLinks pass as the owner.
        var user = _userService.Get(ab.OwnerId);


        var safeOffset = request.Offset ?? 0;
        var perPage = request.Count ?? defaultBatch;

        var searchRequest = new AddressBookRequestData
        {
            User = user,
            Ids = new[] { addressBook.Id },
            Count = perPage,
            Offset = safeOffset,
            OrderField = Storage.Server.Dal.Auth.Entities.UserSortField.Id,
        };

        // Для книги-группы (с префиксом) запрашиваем контакты этой группы
        if (!string.IsNullOrWhiteSpace(addressBook.Prefix))
        {
            // Any book with a non-blank Prefix is treated as a group: its id becomes the group
            // filter.
            searchRequest.GroupIds = [addressBook.Id];
        }

        foreach (var connection in GetLinks(searchRequest).OrderBy(x => x.ContactId))
        {
            var ticks = connection.Timestamp?.Ticks ?? DateTime.MinValue.Ticks;
            // With an Etag given, entries older than it are skipped; an entry with the same ticks
            // is kept.
            if (safeEtag != null && safeEtag.Value > ticks) continue;
            // The token is overwritten on each visited entry, so it ends as ticks, contact id and
            // next offset of the last one. Example: offset 0, page 1000 and a final entry with
            // contact 55 give "T:55:1000", where T is that entry's ticks.
            response.SyncToken = $"{ticks}:{connection.ContactId}:{safeOffset + perPage}";
            // The token is set before this check, so when Count is reached it names the first
            // entry left out, not the last one sent.
            if (safeCount != null && safeCount <= items.Count)
            {
                break;
            }

            var contactEtag = ticks.ToString(CultureInfo.InvariantCulture);

            // The card Uid is the link Id, which is negative for synthetic entries.
            items.Add(new Card
            {
                Uid = connection.Id.ToString(CultureInfo.InvariantCulture),
                ETag = contactEtag,
                Tag = connection
            });
        }
        return response;
    }

    public string GetCardData(ICard card)
    {
        ArgumentNullException.ThrowIfNull(card);
        // Cards whose Tag is not a link produce an empty string.
        var link = card.Tag as UserAddressBookLink;
        var builder = new StringBuilder();
        if (link != null)
        {
            var contact = link.Contact;
            builder.AppendLine("BEGIN:VCARD");
            builder.AppendLine("VERSION:3.0");
            // Writes a minimal vCard 3.0 with full name, first name as N, position,
            // company;department and email, all taken from the link's details.
            builder.AppendLine($"FN:{contact.GetFullName()}");
            builder.AppendLine($"N:{contact.FirstName}");
            builder.AppendLine($"ROLE:{contact.Position}");
            builder.AppendLine($"ORG:{contact.Company};{contact.Department}");
            builder.AppendLine($"EMAIL:{contact.Email}");
            builder.Append("END:VCARD");
        }

        return builder.ToString();
    }

    public void Dispose()
    {
        // Both caches are disposed with this service, so it must not be used afterwards.
        _cacheAddressBook?.Dispose();
        _userFavoriteContacts?.Dispose();
    }
}
