/*
 * Maps a customer-settings update request to the one permission code needed for its setting type.
 * The first SetCustomerSettingsModel among the action arguments is found, its Type is switched to
 * a code, and ForPermissions is returned with that code. A missing model gives InvalidRequest, and
 * an unmapped type gives Forbidden.
 */
using Microsoft.AspNetCore.Mvc.Filters;
using Storage.Server.Controllers.Filters;
using Storage.Server.Controllers.Models.Customer;

namespace Storage.Server.Controllers.PermissionResolvers;

/// <summary>
/// Permission resolver for customer settings updates.
/// </summary>
public sealed class CustomerSettingsPermissionResolver : IResolvedPermissionResolver
{
    /// <inheritdoc />
    public ResolvedPermissionResult Resolve(ActionExecutingContext context)
    {
        // OfType skips null argument values and arguments of other types, so the model is found
        // whatever its parameter name is. If several such arguments exist, only the first is used.
        var request = context.ActionArguments.Values.OfType<SetCustomerSettingsModel>().FirstOrDefault();
        // FirstOrDefault yields null when no argument has this type, for example when body binding
        // produced nothing.
        if (request == null)
        {
            return ResolvedPermissionResult.InvalidRequest();
        }

        // Several types share one code: UserIpType, AdminIpType and CustomerLocalNetworks all map
        // to "filials.security.management". Any enum value not listed here falls to the null arm.
        var perm = request.Type switch
        {
            CustomerSettingType.UserIpType => "filials.security.management",
            CustomerSettingType.AdminIpType => "filials.security.management",
            CustomerSettingType.SessionDurationType => "filials.security.management",
            CustomerSettingType.UserSessions => "filials.security.management",
            CustomerSettingType.PassEnterCountType => "filials.security.management",
            CustomerSettingType.PasswordSecurity => "filials.security.management",
            CustomerSettingType.LdapType => "filials.ldap.management",
            CustomerSettingType.Smtp => "filials.mailing.management",
            CustomerSettingType.QuotaRules => "filials.disk.management",
            CustomerSettingType.TimeZoneAndCulture => "filials.locale.management",
            CustomerSettingType.ExternalLinkRules => "filials.restrictions.management",
            CustomerSettingType.RoomsAccess => "filials.modules.management",
            CustomerSettingType.ExportUserActionsSettings => "settings.audit.management",
            CustomerSettingType.StorageConfigurationSettings => "filials.disk.management",
            CustomerSettingType.DocVersionsLimit => "filials.disk.management",
            CustomerSettingType.FolderStructure => "filials.update",
            CustomerSettingType.ClearDirectoriesSettings => "filials.disk.management",
            CustomerSettingType.UsersEntitiesEventsSubscription => "filials.disk.management",
            CustomerSettingType.CustomerLocalNetworks => "filials.security.management",
            _ => null
        };

        // IsNullOrWhiteSpace catches the null default arm. An unmapped setting type is therefore
        // denied, rather than checked against an empty permission.
        return string.IsNullOrWhiteSpace(perm)
            ? ResolvedPermissionResult.Forbidden()
            : ResolvedPermissionResult.ForPermissions(perm);
    }
}
