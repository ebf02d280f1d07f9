/*
 * Contract for exporting one directory user, identified by sid, under given LDAP settings and
 * customer id. One method returns the User, the other an LdapUserExportResult.
 */
using Storage.Server.Contracts.Models;
using Storage.Server.Services.Settings.Entities.CustomerSetting;


namespace Storage.Server.Services.LDap;

public interface ILdapExportService
{
    User ExportUser(string sid, LdapSettingsModel settings, int customerId);

    LdapUserExportResult ExportUserWithResult(string sid, LdapSettingsModel settings, int customerId);
}
