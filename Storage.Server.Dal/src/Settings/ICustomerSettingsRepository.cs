/*
 * Reads and saves the settings record of one customer by customer id.
 */
using Storage.Server.Dal.Settings.Entities;

namespace Storage.Server.Dal.Settings;

public interface ICustomerSettingsRepository
{
	CustomerSetting Get(int customerId);
	CustomerSetting Save(CustomerSetting settings);
}
