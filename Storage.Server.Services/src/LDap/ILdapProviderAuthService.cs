/*
 * Contract for LDAP operations under a given LdapSettingsModel: reading roles and group members,
 * login, listing users and their ids, looking up subordinates, and checks such as CheckGroups,
 * CheckMapping and Test. OpenGroupReader hands back an ILdapGroupReader that the caller disposes,
 * since that interface extends IDisposable.
 */
using System;
using System.Collections.Generic;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Chat.V2.Users;
using Storage.Server.Contracts.Models;
using Storage.Server.Services.Settings.Entities.CustomerSetting;

namespace Storage.Server.Services.LDap;

public interface ILdapProviderAuthService
{
    List<AdminAddRoleToUser> GetAllRoles(LdapSettingsModel settings, bool isLoadMembers, int customerId, DateTime? changeDate);
    void CheckGroups(LdapSettingsModel settings);
    /// <summary>
    /// Members of the group at dn, read from the group's member attribute; null when no entry is found there.
    /// </summary>
    AdminAddRoleToUser GetRoleMembers(LdapSettingsModel settings, string dn);
    ILdapGroupReader OpenGroupReader(LdapSettingsModel settings);
    bool CheckMapping(LdapSettingsModel settings);

    /// <summary>
    /// Login takes the raw login and password together with the settings, customer and user, and
    /// returns a ChatUserShort.
    /// </summary>
    ChatUserShort Login(string login, string password, LdapSettingsModel settings, Customer customer, User user);
    IEnumerable<AddAdminUserRequest> GetAllUsers(LdapSettingsModel settings);
    AddLdapUser GetUser(LdapSettingsModel settings, int customerId, string uId);
    AddUserManager GetSubordinatesByDn(LdapSettingsModel settings, string dn);


    /// <summary>
    /// Passes users to the action in lists sized by batchSize, instead of returning one sequence as
    /// the other GetAllUsers overload does.
    /// </summary>
    void GetAllUsers(LdapSettingsModel settings, Action<List<AddAdminUserRequest>> action, int batchSize);

    /// <summary>
    /// Passes uids to the action in lists sized by batchSize; changeDate is nullable, as in
    /// GetAllRoles.
    /// </summary>
    void GetAllUIds(LdapSettingsModel settings, Action<List<string>> action, int batchSize, DateTime? changeDate);
    void Test(LdapSettingsModel settings);
    void AddLdap(LdapSettingsModel settings, string password, int count);
}
