using System.Collections.Generic;
using Storage.Server.Contracts.Chat.V2.Contacts;

namespace Storage.Server.Services.Impl.LDap;

/// <summary>
/// One directory entry read while checking the field mapping: its DN, the user request mapped
/// from it and the names of the attributes the server returned for it.
/// </summary>
public sealed record LdapMappingSampleEntry(string Dn, AddAdminUserRequest Contact, IReadOnlyList<string> AttributeNames);
