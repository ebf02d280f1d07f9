/*
 * Extension methods that map contact and user entities to the contact-details, short-contact and
 * chat-user models. Group contacts and profiles the caller may not open are cut down to a short
 * name. Extra fields stored as JSON on the contact fill in empty columns. GetPhoneType sorts a
 * number into the base number, a work phone or a mobile phone.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Chat.V2.Users;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Common.Helpers;

// ReSharper disable once CheckNamespace
namespace Storage.Server.Services.Impl;

public static class UserExtensions
{
	/// <summary>
	/// Mobile numbers are the MobilePhone-typed entries plus the single PhoneNumber column, and
	/// work numbers are the WorkPhone-typed entries. For example, entries Mobile A and Work B with
	/// PhoneNumber C give MobilePhone [A, C] and WorkPhone [B].
	/// </summary>
	public static ContactDetails MapContactDetails(this Contact contact)
	{
		var mobilePhone = contact.PhoneNumbers?.Where(x => x.PhoneType == ContactPhoneTypeEnum.MobilePhone).Select(x => x.PhoneNumber)
			.ToList() ?? new List<string>(1);

		// Despite its name, mobilePhoneNumbers holds the work-phone numbers. It is a deferred
		// query, evaluated when WorkPhone is read, and it is null when PhoneNumbers is null.
		var mobilePhoneNumbers = contact.PhoneNumbers?.Where(x => x.PhoneType == ContactPhoneTypeEnum.WorkPhone).Select(x => x.PhoneNumber);
		if (!string.IsNullOrEmpty(contact.PhoneNumber))
		{
			mobilePhone.Add(contact.PhoneNumber);
		}

		var resultContact = new ContactDetails
		{
			FullName = contact.GetFullName(),
			Id = contact.Id,
			Type = contact.Type,
			UserId = contact.UserId,
			FirstName = contact.FirstName,
			Surname = contact.Surname,
			MiddleName = contact.MiddleName,
			Jid = contact.Jid,
			About = contact.Comment ?? contact.Notes,
			BirthDate = contact.BirthDate,
			Address = contact.Address,
			MobilePhone = mobilePhone,
			Email = contact.Email,
			WorkPhone = mobilePhoneNumbers,
			City = contact.City,
			Department = contact.Department,
			Company = contact.Company,
			HasAvatar = contact.ImageId != null,
			UserAccessType = contact.Type == UserType.Group
				? UserAccessTypes.Available
				: UserAccessTypes.Unknown,
			Timestamp = contact.Timestamp,
			CreatedAt = contact.CreatedAt
		};

		// Groups lose their personal name parts and all phones, and FirstName is then set to the
		// short name.
		if (contact.Type == UserType.Group)
		{
			resultContact.FirstName = string.Empty;
			resultContact.Surname = string.Empty;
			resultContact.MiddleName = string.Empty;

			resultContact.LocalPhone = string.Empty;
			resultContact.MobilePhone = new List<string>(0);
			resultContact.WorkPhone = new List<string>(0);

			resultContact.FirstName = contact.GetShortName();
		}

		// JSON values only fill fields still blank after the column mapping, so database columns
		// win.
		if (!string.IsNullOrWhiteSpace(contact.Json))
		{
			var contactAdditional = JsonConvert.DeserializeObject<ContactAdditional>(contact.Json);
			if (contactAdditional != null)
			{
				if (string.IsNullOrWhiteSpace(resultContact.Position))
				{
					resultContact.Position = contactAdditional.Position;
				}

				if (string.IsNullOrWhiteSpace(resultContact.Department))
				{
					resultContact.Department = contactAdditional.Department?.Name;
				}

				if (string.IsNullOrWhiteSpace(resultContact.Company))
				{
					resultContact.Company = contactAdditional.Company;
				}

				if (string.IsNullOrWhiteSpace(resultContact.City))
				{
					resultContact.City = contactAdditional.City?.Name;
				}

				// The additional phone is used only when no work phone was found. It becomes the
				// sole work phone, and also the local phone if that is blank. Because WorkPhone
				// was emptied for groups above, a group can still receive this number.
				if (!resultContact.WorkPhone.FastAny() && !string.IsNullOrWhiteSpace(contactAdditional.AdditionalPhoneNumber))
				{
					if (string.IsNullOrWhiteSpace(resultContact.LocalPhone))
					{
						resultContact.LocalPhone = contactAdditional.AdditionalPhoneNumber;
					}

					resultContact.WorkPhone = new List<string> { contactAdditional.AdditionalPhoneNumber };
				}
			}
		}

		return resultContact;
	}

	/// <summary>
	/// Id falls back to 0 when the user has no linked contact.
	/// </summary>
	public static ShortContact MapShortContact(this User contact)
	{
		return new ShortContact
		{
			Name = contact.Name,
			Id = contact.ContactId.GetValueOrDefault(),
			UserId = contact.Id,
			Jid = contact.Jid,
			Type = contact.Type
		};
	}

	/// <summary>
	/// Name falls back to Login when FullName is null. Groups, and people whose profile the caller
	/// may not open, keep only the short name, with email and image removed. Otherwise the first
	/// name, middle name and surname are added. HasAvatar is copied in every case.
	/// </summary>
	public static ShortContact MapShortContact(this Contact contact, bool canAccessProfile)
	{
		var name = contact.FullName ?? contact.Login;

		var resultContact = new ShortContact
		{
			Email = contact.Email,
			Name = name,
			Id = contact.Id,
			UserId = contact.UserId,
			Jid = contact.Jid,
			Address = contact.Address,
			Type = contact.Type,
			UserAccessType = UserAccessTypes.Unknown,
			ImageBase64 = contact.ImageBase64,
			HasAvatar = contact.HasAvatar
		};

		if (contact.Type == UserType.Group)
		{
			resultContact.Email = null;
			resultContact.Name = contact?.GetShortName();
			resultContact.ImageBase64 = null;
		}
		else if (canAccessProfile)
		{
			resultContact.FirstName = contact.FirstName;
			resultContact.Surname = contact.Surname;
			resultContact.MiddleName = contact.MiddleName;
		}
		else
		{
			resultContact.Email = null;
			resultContact.Name = contact?.GetShortName();
			resultContact.ImageBase64 = null;
		}

		return resultContact;
	}

	/// <summary>
	/// Applies the same visibility rules as the Contact overload, but Name falls back to Email
	/// instead of Login.
	/// </summary>
	public static ShortContact MapShortContact(this ContactDetails contact, bool canAccessProfile)
	{
		var name = contact.FullName ?? contact.Email;

		var resultContact = new ShortContact
		{
			Email = contact.Email,
			Name = name,
			Id = contact.Id,
			UserId = contact.UserId,
			Jid = contact.Jid,
			Address = contact.Address,
			Type = contact.Type,
			UserAccessType = UserAccessTypes.Unknown,
			ImageBase64 = contact.ImageBase64,
			HasAvatar = contact.HasAvatar
		};

		if (contact.Type == UserType.Group)
		{
			resultContact.Email = null;
			resultContact.Name = contact?.GetShortName();
			resultContact.ImageBase64 = null;
		}
		else if (canAccessProfile)
		{
			resultContact.FirstName = contact.FirstName;
			resultContact.Surname = contact.Surname;
			resultContact.MiddleName = contact.MiddleName;
		}
		else
		{
			resultContact.Email = null;
			resultContact.Name = contact?.GetShortName();
			resultContact.ImageBase64 = null;
		}

		return resultContact;
	}

	/// <summary>
	/// Returns IsBase when the normalized number equals basePhone, so basePhone is expected already
	/// normalized. Empty results, numbers under ten characters and numbers starting 7495 or 7499
	/// count as work phones; anything else is mobile. For example, 74951234567 after normalization
	/// gives WorkPhone, and 79161234567 gives MobilePhone.
	/// </summary>
	public static ContactPhoneTypeEnum GetPhoneType(this string phone, string basePhone)
	{
		var normalizePhone = phone?.NormalizePhone(); // от пользователя может прийти "не валидный" (ожидаемый) телефон, то что является обязательным

		if (string.Equals(basePhone, normalizePhone))
		{
			return ContactPhoneTypeEnum.IsBase;
		}

		if (string.IsNullOrEmpty(normalizePhone) || normalizePhone.Length < 10 || normalizePhone.StartsWith("7495") || normalizePhone.StartsWith("7499"))
		{
			return ContactPhoneTypeEnum.WorkPhone;
		}

		return ContactPhoneTypeEnum.MobilePhone;
	}

	/// <summary>
	/// Both Id and UserId are set from user.Id, not from ContactId.
	/// </summary>
	public static ContactDetails MapContactDetails(this User contact)
	{
		return new ContactDetails
		{
			FullName = contact.Name,
			Id = contact.Id,
			Type = contact.Type,
			UserId = contact.Id,
			Email = contact.Email,
			Jid = contact.Jid
		};
	}

	/// <summary>
	/// The avatar URL is built only when the user has an avatar, using the token from the user's
	/// API context if one is present.
	/// </summary>
	public static ChatUserShort MapShort(this User user, IEnumerable<NotApproved> notApproved, Customer customer = null)
	{
		var chatUser = new ChatUserShort
		{
			Id = user.Id,
			Jid = user.Jid,
			Login = user.Login,
			Name = user.Contact.GetFullName(),
			Email = user.Email,
			NotApproved = notApproved,
			ContactId = user.ContactId,
			Type = (int)user.Type,
			Status = user.Status,
			Roles = user.Roles,
			HasAvatar = user.HasAvatar,
			Avatar = user.HasAvatar ? UrlsHelper.GetAvatarUrlToken(user.Id, user.ApiContext?.Token) : null
		};

		var contactFromCustomer = user.Contact;
		if (contactFromCustomer != null)
		{
			chatUser.Surname = contactFromCustomer.Surname;
			chatUser.MiddleName = contactFromCustomer.MiddleName;
			chatUser.FirstName = contactFromCustomer.FirstName;
			chatUser.BirthDate = contactFromCustomer.BirthDate;
			chatUser.PhoneNumber = contactFromCustomer.PhoneNumber;
			chatUser.About = contactFromCustomer.Notes;
			// The passed customer is attached only when its Id matches the user's CustomerId.
			if (user.CustomerId == customer?.Id)
			{
				chatUser.Customer = customer;
			}

			// Group, department, position, company, interests, city and profile are read only from
			// the contact's JSON.
			if (!string.IsNullOrEmpty(contactFromCustomer.Json))
			{
				var contactAdditional = JsonConvert.DeserializeObject<ContactAdditional>(contactFromCustomer.Json);
				chatUser.Group = contactAdditional.Group;
				chatUser.Department = contactAdditional.Department;
				chatUser.Position = contactAdditional.Position;
				chatUser.Company = contactAdditional.Company;
				chatUser.Interests = contactAdditional.UserInterests;
				chatUser.City = contactAdditional.City;
				chatUser.Profile = contactAdditional.Profile;
			}
		}

		return chatUser;
	}
}
