/*
 * Declares per-customer settings keyed by an int customer id: reading, saving, saving defaults,
 * listing every customer with its settings, and yes-or-no checks for SMTP notifying and rooms
 * access by role ids. It also maps two different SMTP setting types into one
 * EmailSettingsSerialize form, chosen by overload, and supplies the default LDAP field mapping and
 * the default pack and SaaS settings.
 */
using System.Collections.Generic;
using Storage.Server.Contracts.ServerSettings;
using Storage.Server.Dal.Emails.Entities;
using Storage.Server.Services.Settings.Entities;
using Storage.Server.Services.Settings.Entities.CustomerSetting;

namespace Storage.Server.Services.Settings
{
    public interface ICustomerSettingsService
    {
        void Save(int customerId, CustomerSettingDataModel settings);
        CustomerSettingDataModel SaveDefault(int customerId);
        CustomerSettingDataModel Get(int customerId);
        bool HasSettingsSmtpNotifying(int customerId);
        void SetCustomerParentSettings(int customerId, bool set);
        IEnumerable<CustomerWithSettings> GetAll();

        EmailSettingsSerialize MapSettingsSmtp(Contracts.ServerSettings.EmailSettingsModel smtp);
        EmailSettingsSerialize MapSettingsSmtp(EmailServerIntegrationSmtp smtp);
        LdapFieldsMappingModel GetDefaultLdapMapFields();
        CustomerSettingDataModel GetDefaultPackSettings();
        CustomerSettingDataModel GetDefaultSaasSettings();
        /// <summary>
        /// Проверяет разрешён ли заказчику доступ в разделы модуля комнат согласно настройкам и переданным группам( игнорируя роль Владелец аккаунта)
        /// </summary>
        bool HasRoomsAccess(int customerId, IEnumerable<long> roleIds);
    }
}
