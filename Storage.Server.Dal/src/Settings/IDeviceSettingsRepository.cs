/*
 * Reads and saves the settings record of one device by device id.
 */
using Storage.Server.Dal.Settings.Entities;

namespace Storage.Server.Dal.Settings;

public interface IDeviceSettingsRepository
{
	DeviceSetting Get(long deviceId);
	DeviceSetting Save(DeviceSetting settings);
}
