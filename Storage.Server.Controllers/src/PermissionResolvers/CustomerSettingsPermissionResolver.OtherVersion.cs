/*
 * Works out which single permission a customer-settings update needs from the type of setting it
 * changes. Resolve takes the first SetCustomerSettingsModel among the action arguments and
 * switches on its Type to pick a permission string. A request without such a model is invalid. A
 * setting type with no entry in the switch is forbidden rather than mapped.
 */
using Microsoft.AspNetCore.Mvc.Filters;
using Storage.Server.Controllers.Filters;
using Storage.Server.Controllers.Models.Customer;

namespace Storage.Server.Controllers.PermissionResolvers;

public sealed class CustomerSettingsPermissionResolver : IResolvedPermissionResolver
{
    public ResolvedPermissionResult Resolve(ActionExecutingContext context)
    {
        // OfType skips null arguments and arguments of other types, so the model is found whatever
        // the action parameter is called.
        var model = context.ActionArguments.Values
            .OfType<SetCustomerSettingsModel>()
            .FirstOrDefault();

        if (model == null)
        {
            return ResolvedPermissionResult.InvalidRequest();
        }

        // Several types share one permission: the IP, session duration, login-attempt and password
        // types all need filials.security.management. Quota, storage configuration, version limit
        // and directory clearing all need filials.disk.management.
        var permission = model.Type switch
        {
            CustomerSettingType.UserIpType => "filials.security.management",
            CustomerSettingType.AdminIpType => "filials.security.management",
            CustomerSettingType.SessionDurationType => "filials.security.management",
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
            _ => null
        };

        // The default arm yields null, which fails IsNullOrWhiteSpace, so an unlisted setting type
        // ends in Forbidden.
        return !string.IsNullOrWhiteSpace(permission)
            ? ResolvedPermissionResult.ForPermissions(permission)
            : ResolvedPermissionResult.Forbidden();
    }
}
