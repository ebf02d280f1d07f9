/*
 * Imports a user's address-book entries into stored contacts and per-owner relation records.
 * GetOrSaveContacts turns each entry into a login (a phone number, normalized where possible, or
 * an email), matches it to an existing Contact or creates and saves a new one, and skips the
 * owner's own contact. Handle then builds one ChatUserRelation for each contact the owner has no
 * relation to yet. It links a registered user when one is found and marks the pair SyncContacts
 * when that user already holds a relation to the owner. After the relations are saved, reciprocal
 * states and recommendations are updated, the owner is approved by contact list, and a
 * recommendation search is published.
 */
#region

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Bsa.Msa.Common.Services.MessageHandling;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Newtonsoft.Json;
using Storage.Server.Common.Extensions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Chat.Repositories;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Chat.V2.Contacts.Messages;
using Storage.Server.Contracts.Chat.V2.Users;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Contacts;
using Storage.Server.Services;
using Storage.Server.Services.Entities;
using Storage.Server.Services.Messages;

#endregion


namespace Storage.Server.Processing.Handlers.Old
{
    public sealed class ImportContactMessageHandler : IMessageHandler<ImportContactMessage>
    {
        private readonly IBusManager _busManager;
        private readonly IContactRepository _contactRepository;
        private readonly IUserRepository _userRepository;
        private readonly IChatUserRecommendationRepository _chatUserRecommendationRepository;
        private readonly ILocalLogger _logger;
        private readonly IChatUserRelationsRepository _relationsRepository;
        private readonly IChatUserManager _userManager;

        public ImportContactMessageHandler(IBusManager busManager, IContactRepository contactRepository, IUserRepository userRepository,
            IChatUserRecommendationRepository chatUserRecommendationRepository, ILocalLogger logger,
            IChatUserRelationsRepository relationsRepository, IChatUserManager userManager)
        {
            _busManager = busManager;
            _contactRepository = contactRepository;
            _userRepository = userRepository;
            _chatUserRecommendationRepository = chatUserRecommendationRepository;
            _logger = logger;
            _relationsRepository = relationsRepository;
            _userManager = userManager;
        }

        public void Handle(ImportContactMessage message)
        {
            // A missing UserId or an empty contact list only logs and returns, before any
            // repository is touched.
            if (!message.UserId.HasValue)
            {
                _logger.Info("Не передано для UserId");
                return;
            }

            if (!message.Contacts.FastAny())
            {
                _logger.Info($"Контактов не передано для UserId:{message.UserId}");
                return;
            }

            _logger.Info($"Передано {message.Contacts.Count} контактов для UserId:{message.UserId}");
            User ownerUser = _userRepository.Get(message.UserId.Value);
            if (ownerUser == null)
            {
                _logger.Info($"Пользователь не найден: <{message.UserId}>");
                return;
            }

            List<ImportcContactDataLocal> contacts = GetOrSaveContacts(message, ownerUser);
            long ownerUserId = message.UserId.Value;
            List<long> relationContactIds = new();

            var userRelations = new List<ChatUserRelation>();
            // These are all of the owner's existing relations, in any state; a contact matching
            // one of them is skipped in the loop, so a re-import builds no new relation for a
            // contact the owner already has.
            var delUserRelations = _relationsRepository.Get(ownerUser.Id);

            // These are the states in which another user's relation to the owner's contact counts
            // as that user already having the owner as a contact.
            var curentStates = new List<ChatUserRelationState>
            {
                ChatUserRelationState.None, ChatUserRelationState.IsOneWayContact, ChatUserRelationState.Deleted, ChatUserRelationState.Invited,
                ChatUserRelationState.PassedChat, ChatUserRelationState.PassedCall, ChatUserRelationState.SyncContacts,
            };
            // The owner's ContactId is needed to find other users' relations to the owner; this
            // exception is raised only after GetOrSaveContacts has already saved any new contacts.
            if (ownerUser.ContactId == null) throw new InvalidDataException($"user id {ownerUser.Id} does not contains contact");
            var otherUserRelations = _relationsRepository.GetByContact(ownerUser.ContactId.Value, curentStates);
            _logger.Info($"найден у других пользователей {otherUserRelations.Count}");
            foreach (var tuple in contacts)
            {
                Contact contactData = tuple.Contact;

                if (delUserRelations.FastAny(x => x.ContactId == contactData.Id))
                    continue;
                // A registered user is matched by contact id first, then by the contact's Login.
                User user = _userRepository.GetByContactId(contactData.Id)
                            ?? _userRepository.Get(contactData.Login);

                var userId = user?.Id;

                var state = ChatUserRelationState.None;
                // Example: if user 7 owns a relation whose ContactId is the owner's contact and
                // whose state is in curentStates, this relation is created as SyncContacts and 7
                // is queued; userId is non-null here because IsUserInRelations checked it.
                if (IsUserInRelations(userId, otherUserRelations, ownerUser))
                {
                    state = ChatUserRelationState.SyncContacts;
                    relationContactIds.Add(userId.Value);
                }

                // A relation is enabled when a user was found; otherwise it is enabled only when
                // the contact has a usable phone number.
                bool isEnabled = IsEnabled(user, contactData);
                var name = GetName(tuple, contactData);
                _logger.Info($"Контакт найден {contactData.FullName}->{name}  Id:{contactData.Id};State:{state}");
                userRelations.Add(new ChatUserRelation
                {
                    ContactId = contactData.Id,
                    Enable = isEnabled,
                    Name = name,
                    OwnerId = ownerUserId,
                    UserId = userId,
                    Json = tuple.Json,
                    State = state,
                });
            }

            // All new relations are saved in one call, after the loop has finished.
            _relationsRepository.Save(userRelations);

            if (relationContactIds.FastAny())
            {
                // relationContactIds holds user ids; they are passed with the owner's ContactId
                // and SyncContacts to UpdateState, and recommendations for those users are
                // switched off for the owner.
                _relationsRepository.UpdateState(relationContactIds, ownerUser.ContactId!.Value, ChatUserRelationState.SyncContacts);
                _chatUserRecommendationRepository.SwitchOffByUser(ownerUser.Id,
                    relationContactIds);
            }

            // These two calls run on every import that gets this far, even when no relation was
            // added.
            _userManager.SetApprovedByContactList(ownerUser);

            _busManager.Publish(new TryFindUserRecommendationMessage { UserId = ownerUserId });
        }

        /// <summary>
        /// Returns true only for a found user who owns one of the given relations pointing at the
        /// owner's contact.
        /// </summary>
        private static bool IsUserInRelations(long? userId, List<ChatUserRelation> userRelations, User ownerUser)
        {
            return userId != null && userRelations
                       .FastAny(x => x.ContactId == ownerUser.ContactId && x.OwnerId == userId);
        }

        /// <summary>
        /// The display name falls back from the imported Name to the stored contact's PhoneNumber,
        /// Login and Email in turn, and can still be empty when all four are empty.
        /// </summary>
        private static string GetName(ImportcContactDataLocal tuple, Contact contactData)
        {
            var name = tuple.Original.Name;
            if (string.IsNullOrEmpty(name))
                name = contactData.PhoneNumber;
            if (string.IsNullOrEmpty(name))
                name = contactData.Login;
            if (string.IsNullOrEmpty(name))
                name = contactData.Email;

            return name;
        }

        private List<ImportcContactDataLocal> GetOrSaveContacts(ImportContactMessage message, User ownerUser)
        {
            var result = new List<ImportcContactDataLocal>(message.Contacts.Count);
            foreach (ImportContact contact in message.Contacts)
            {
                _logger.Info($"Обработка {contact.Name}");
                var login = contact.Login;
                // The first mobile-phone entry is kept as phoneContact; only when there is neither
                // a mobile phone nor a Login does a plain phone entry take its place, normalized
                // into login.
                ContactMetaInfo phoneContact = contact?.Contacts
                    ?.FirstOrDefault(x => x.Type == ContactTypeConsts.MobilePhone);
                if (phoneContact == null && string.IsNullOrWhiteSpace(login))
                {
                    phoneContact = contact?.Contacts
                        ?.FirstOrDefault(x => x.Type == ContactTypeConsts.Phone);
                    login = phoneContact?.Value.NormalizePhone();
                }

                // After that, login falls back to the raw phone value and then to Email, and any
                // value that IsPhone recognizes is normalized; a blank result logs the entry and
                // skips it.
                if (string.IsNullOrWhiteSpace(login))
                    login = phoneContact?.Value;
                if (string.IsNullOrWhiteSpace(login))
                    login = contact.Email;
                if (login.IsPhone())
                    login = login.NormalizePhone();

                if (string.IsNullOrWhiteSpace(login))
                {
                    _logger.Info("Ignore empty phone and email. Name:" + contact.Name + ";Json:" + JsonConvert.SerializeObject(contact));
                    continue;
                }

                // Lookup runs by login through GetByPhone, then by the entry's Email. A match that
                // is the owner's own contact is dropped. A miss creates a new contact and saves it
                // at once, with one Save call per entry.
                Contact contactData = _contactRepository.GetByPhone(login)
                                      ?? _contactRepository.GetByEmail(contact.Email);
                if (contactData != null)
                {
                    if (contactData.Id == ownerUser.ContactId)
                        continue;
                }
                else
                {
                    contactData = CreateNewContact(message.UserId, contact, login, phoneContact);
                    _contactRepository.Save(new List<Contact> { contactData });
                }

                _logger.Info($"Контакт найден {contact.Name} {contactData.Id}");

                // The original entry is serialized here so that the relation built in Handle keeps
                // the imported data as JSON.
                var oneTuple = new ImportcContactDataLocal { Contact = contactData, Json = JsonConvert.SerializeObject(contact), Original = contact };
                result.Add(oneTuple);
            }

            return result;
        }

        private bool IsEnabled(User user, Contact contactData)
        {
            var isEnabled = user != null;
            if (!isEnabled)
                isEnabled = IsValidPhoneNumber(contactData.PhoneNumber)
                            || contactData.PhoneNumbers?.Any(x => IsValidPhoneNumber(x.PhoneNumber)) == true;

            return isEnabled;
        }

        /// <summary>
        /// Builds an unsaved Contact from the entry. ExternalId joins the importing user id and the
        /// entry's own id, so 42 and "a1" give "42_a1", and FullName falls back to login when the
        /// name is blank. PhoneNumber comes only from the phone entry chosen during login
        /// resolution and stays null when none was chosen.
        /// </summary>
        private static Contact CreateNewContact(long? userId, ImportContact contact, string login, ContactMetaInfo contactMetaInfo)
        {
            var phoneNumbers = new List<string>();
            var emails = new List<string>();
            var contactData = new Contact
            {
                Email = contact.Email,
                ExternalId = $"{userId}_{contact.ExternalId}",
                FullName = string.IsNullOrWhiteSpace(contact.Name) ? login : contact.Name,
                Login = login,
                PhoneNumber = contactMetaInfo?.Value.NormalizePhone(),
                ImageBase64 = contact.Images?.FirstOrDefault()?.Base64,
                Type = UserType.Person,
                ImportedByUserId = userId
            };
            // phoneNumbers and emails start empty and are filled by SetEmalsAndPhones.
            SetEmalsAndPhones(contact, phoneNumbers, emails, contactData);

            SetBirthDay(contact, contactData);
            return contactData;
        }

        /// <summary>
        /// When the entry has a meta list, PhoneNumbers is replaced with its four phone kinds, each
        /// normalized and dropped if blank. Email entries are kept as given when ParseEmail finds
        /// an address. Collected emails are merged with any existing Emails without duplicates.
        /// With no meta list, PhoneNumbers is left untouched.
        /// </summary>
        private static void SetEmalsAndPhones(ImportContact contact, List<string> phoneNumbers, List<string> emails, Contact contactData)
        {
            if (contact?.Contacts != null)
            {
                contactData.PhoneNumbers = new List<ContactPhoneEntity>(2);
                foreach (ContactMetaInfo c in contact?.Contacts)
                {
                    if (string.IsNullOrWhiteSpace(c.Value))
                        continue;

                    if (c.Type == ContactTypeConsts.MobilePhone || c.Type == ContactTypeConsts.Phone
                                                                || c.Type == ContactTypeConsts.LocalPhone
                                                                || c.Type == ContactTypeConsts.WorkPhone)
                    {
                        var phoneNumber = c.Value.NormalizePhone();
                        if (string.IsNullOrWhiteSpace(phoneNumber))
                            continue;
                        var type = GetPhoneType(c);
                        contactData.PhoneNumbers.Add(new ContactPhoneEntity { PhoneNumber = phoneNumber, PhoneType = type });
                        phoneNumbers.Add(phoneNumber);
                    }
                    else if (c.Type == ContactTypeConsts.Email
                             && !string.IsNullOrEmpty(c.Value.ParseEmail()))
                        emails.Add(c.Value);
                }
            }

            if (contactData.Emails is null)
                contactData.Emails = emails;
            else
                contactData.Emails = contactData.Emails.Union(emails).Distinct().ToList();
        }

        /// <summary>
        /// Work and local phones map to WorkPhone, mobile phones to MobilePhone, and anything else,
        /// namely the plain phone kind, to Phone.
        /// </summary>
        private static ContactPhoneTypeEnum GetPhoneType(ContactMetaInfo c)
        {
            var type = ContactPhoneTypeEnum.Phone;
            if (c.Type == ContactTypeConsts.WorkPhone)
                type = ContactPhoneTypeEnum.WorkPhone;
            if (c.Type == ContactTypeConsts.MobilePhone)
                type = ContactPhoneTypeEnum.MobilePhone;
            if (c.Type == ContactTypeConsts.LocalPhone)
                type = ContactPhoneTypeEnum.WorkPhone;
            return type;
        }


        /// <summary>
        /// A birth date is set only when both day and month are present. A zero day or month
        /// becomes 1, and a missing or zero year becomes 1901, so day 0 and month 0 with no year
        /// yield 1 January 1901. Values such as month 13 or 31 April leave BirthDate unchanged, and
        /// DaysInMonth throws for a year outside 1 to 9999.
        /// </summary>
        private static void SetBirthDay(ImportContact contact, Contact contactData)
        {
            if (contact.BirthDay != null && contact.BirthMounth != null)
            {
                var mounth = contact.BirthMounth.Value;
                if (mounth == 0)
                    mounth = 1;
                var day = contact.BirthDay.Value;
                if (day == 0)
                    day = 1;
                var year = contact.BirthYear ?? 1901;
                if (year == 0)
                    year = 1901;
                if (mounth >= 1 && mounth <= 12 && day >= 1 && day <= DateTime.DaysInMonth(year, mounth))
                    contactData.BirthDate = new DateTime(year, mounth, day);
            }

            if (contactData.BirthDate.HasValue)
            {
                var year = contactData.BirthDate?.Year ?? 0;
                // Years before 1900 are moved to a full century by their last two digits. Year 5
                // becomes 2005 when 5 is not above the current year's last two digits, and 1905
                // otherwise; year 1850 becomes 2050 or 1950 by the same test.
                if (year < 1900)
                {
                    contactData.BirthDate = year % 100 <= DateTime.Now.Year % 100
                        ? contactData.BirthDate = contactData.BirthDate.Value.AddYears(2000 - Math.Abs(year / 100) * 100)
                        : contactData.BirthDate = contactData.BirthDate.Value.AddYears(1900 - Math.Abs(year / 100) * 100);
                }

                // A date that still falls in a future year, such as 2050 from the step above, is
                // cleared.
                if (contactData.BirthDate?.Year > DateTime.Now.Year)
                    contactData.BirthDate = null;
            }
        }

        /// <summary>
        /// A number counts as usable when it has at least six characters and does not start with
        /// "7800"; the value is checked as stored and is not normalized here.
        /// </summary>
        private bool IsValidPhoneNumber(string phone)
        {
            var result = !string.IsNullOrEmpty(phone)
                         && phone.Length >= 6
                         && !phone.StartsWith("7800");

            return result;
        }
    }

    /// <summary>
    /// Carries one resolved contact through Handle: the stored Contact, the entry serialized as
    /// JSON for the relation record, and the original entry for its display name.
    /// </summary>
    internal sealed class ImportcContactDataLocal
    {
        public Contact Contact { get; set; }

        public string Json { get; set; }

        public ImportContact Original { get; set; }
    }
}
