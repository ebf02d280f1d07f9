/*
 * Builds a User from identity claims by matching each claim type against several spellings (short
 * names, OIDs and schema URIs) and copying non-empty values into the user and its Contact. Claims
 * are applied in order, so for most fields the last matching claim wins. After the loop, the
 * display name is rebuilt from the contact, and the external id falls back to the email.
 */
using Storage.Server.Common.Extensions;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;

using System;
using System.Collections.Generic;
using System.Security.Claims;

namespace Storage.HostBase.Helpers
{
	public static class UserClaimExtensions
	{
		//
		// Сводка:
		//     Достать пользователя из полей токена авторизации
		//
		// Параметры:
		//   claims:
		//
		// Значения, возвращаемые функцией по окончанию:
		//     Пользователь
		public static User GetUserInfo(this IEnumerable<Claim> claims)
		{
			// A null sequence throws; an empty one returns a user with an empty Contact and
			// whatever name GetFullName derives from it.
			ArgumentNullException.ThrowIfNull(claims, "claims");
			User user = new User()
			{
				Contact = new Contact()
			};
			foreach (Claim claim in claims)
			{
				string value = claim.Value;
				// Empty values are skipped, so they never clear a value set by an earlier claim.
				if (!string.IsNullOrEmpty(value))
				{
					switch (claim.Type)
					{
						case "urn:oid:2.5.4.4":
						case "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/sn":
						case "sn":
							user.Contact.Surname = value;
							break;
						case "givenName":
						case "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/givenname":
						case "urn:oid:2.5.4.42":
							user.Contact.FirstName = value;
							break;
						case "name":
						case "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name":
							user.Name = value;
							break;
						case "mail":
						case "urn:oid:0.9.2342.19200300.100.1.3":
						case "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/emailaddress":
						case "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier":
						case "urn:oid:1.2.840.113549.1.9.1":
							// Email is set only when the value contains '@', but a nameidentifier
							// without '@' can still become the login below.
							if (value.Contains('@'))
							{
								user.Contact.Email = value;
								user.Email = value;
							}
							// Mail-type claims fill Login only while it is blank, whereas the
							// account-name group always overwrites it, so an account name wins in
							// either order. For example, mail "a@b" followed by username "ab"
							// gives "ab", and username "ab" followed by mail "a@b" also keeps
							// "ab".
							if (!string.IsNullOrWhiteSpace(user.Login))
							{
								break;
							}
							user.Contact.Login = value;
							user.Login = value;
							break;
						case "urn:oid:0.9.2342.19200300.100.1.41":
						case "mobile":
						case "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/mobile":
							user.Contact.PhoneNumber = value;
							break;
						case "urn:oid:2.5.4.7":
						case "l":
						case "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/l":
							user.Contact.Address = value;
							break;
						case "urn:oid:0.9.2342.19200300.100.1.1":
						case "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/samaccountname":
						case "samaccountname":
						case "username":
							user.Contact.Login = value;
							user.Login = value;
							break;
						case "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/sid":
						case "urn:oid:1.2.840.113556.1.4.146":
						case "uid":
							user.Contact.ExternalId = value;
							break;
						case "locale":
						case "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/locale":
						case "preferredLanguage":
						case "urn:oid:2.16.840.1.113730.3.1.39":
							// An unsupported culture is ignored, leaving Culture as it was.
							if (value.IsSupportedCulture())
							{
								user.Culture = value.NormalizeCulture();
							}
							break;
					}
				}
			}
			// This always replaces any value taken from a name claim with the full name built from
			// the contact.
			user.Name = user.Contact.GetFullName();
			if (string.IsNullOrWhiteSpace(user.Contact.ExternalId))
			{
				// If there was neither an ExternalId claim nor an email, ExternalId stays null or
				// empty.
				user.Contact.ExternalId = user.Contact.Email;
			}
			return user;
		}
	}
}
