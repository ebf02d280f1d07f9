/*
 * Reads the members of one directory group. It searches the given DN for the attribute that
 * GroupMapping.Member names, using the configured referral rule. Each returned entry's attributes
 * are gathered into a map built from the group mapping, and that map is turned into an
 * AdminAddRoleToUser that holds the DN and its member list.
 */
using System.Collections.Generic;
using System.Text;
using Microsoft.Extensions.Logging;
using Novell.Directory.Ldap;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Services.Impl.Helpers;
using Storage.Server.Services.Settings.Entities.CustomerSetting;

namespace Storage.Server.Services.Impl.LDap;

/// <summary>
/// Members of one directory group (from NovellLdapProviderAuthService.OtherVersion.cs, the only piece that has it;
/// ImportGroupMembersMessageHandler reads a role's members through it).
/// </summary>
public sealed partial class NovellLdapProviderAuthService
{
    public AdminAddRoleToUser GetRoleMembers(LdapSettingsModel settings, string dn)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // An empty DN would make the search run from a blank base, so it is refused up front, and
        // the message names the server.
        if (string.IsNullOrWhiteSpace(dn))
        {
            throw new InvalidOperationException("DN can not be empty " + settings.Server);
        }

        AdminAddRoleToUser roleResult = null;
        using var connection = GetLdapConnection(settings);
        var constraints = new LdapSearchConstraints();
        // The referral rule set on these LDAP settings wins. The message-settings default applies
        // only when it is null.
        constraints.ReferralFollowing = settings.ReferralFollowing ?? MessageSettingsHelper.ReferralFollowing(_messageSettingsService);
        string[] attributes =
        {
            settings.GroupMapping.Member
        };
        // Sub-tree search with no filter that asks only for the member attribute, with values as
        // well as names.
        var results = connection.Search(dn, LdapConnection.ScopeSub, null, attributes, false, constraints);
        while (results.HasMore())
        {
            // A fresh result is made for every entry, so the value returned reflects the last
            // entry read. It stays null when the search yields no entries.
            roleResult = new AdminAddRoleToUser
            {
                Dn = dn,
                Members = new List<string>()
            };
            try
            {
                // Next() can throw LdapReferralException for a referral entry. That entry is then
                // logged and left as the empty result made just above.
                var result = results.Next();

                var dict = GetAttributes(settings.GroupMapping);
                var attrSet = result.GetAttributeSet();
                var attributesEnumerator = attrSet.GetEnumerator();
                var builder = new StringBuilder(1020);
                while (attributesEnumerator.MoveNext())
                {
                    var attrib = (LdapAttribute)attributesEnumerator.Current;

                    if (attrib != null)
                    {
                        // Every attribute is written into one block that is logged only at
                        // Information level. Mapping still happens whatever the log level.
                        builder.AppendLine($"User attribute:{attrib.Name}={attrib.StringValue}");
                        MapAttributes(attrib, dict);
                    }
                }

                if (_logger.IsEnabled(LogLevel.Information))
                {
                    _logger.LogInformation("{ToString}", builder.ToString());
                }

                // The map filled from all of this entry's attributes is turned into the result's
                // member list here.
                MapGroupRequest(roleResult, dict);
                if (_logger.IsEnabled(LogLevel.Information))
                {
                    _logger.LogInformation("Get members count {MembersCount} for group DN {Dn}",
                        roleResult.Members.Count,
                        dn);
                }
            }
            catch (LdapReferralException ex)
            {
                _logger.LogError(ex, "LdapReferralException exception, {ExMessage}", ex.Message);
            }
        }

        // Null when nothing was found; otherwise the result of the final entry.
        return roleResult;
    }
}
