/*
 * Assembles and stores per-user settings from three sources: the user's JSON record, the device's
 * JSON record and the customer's settings. Get(User, Device?) builds a fresh container, fills in
 * device settings and support info, and then either copies chosen fields from the stored user JSON
 * or falls back to the customer's tabs. Get(User) returns the stored container as deserialized.
 * Save writes device JSON when a device is given, creates default customer settings if none exist,
 * and then serializes the whole container as the user's JSON. Time zone lookups prefer the user's
 * stored timezone and fall back to the customer's TimeZoneId.
 */
using Newtonsoft.Json;
using Storage.Server.Common;
using Storage.Server.Contracts.Entities.Calendar;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Calendars;
using Storage.Server.Dal.Settings;
using Storage.Server.Dal.Settings.Entities;
using Storage.Server.Services.Settings;
using Storage.Server.Services.Settings.Entities;
using System;

namespace Storage.Server.Services.Impl.Settings
{
    public sealed class UserSettingsService : IUserSettingsService
    {
        private readonly IUserSettingsRepository _userSettingsRepository;
        private readonly IMessageSettingsService _messageSettingsService;
        private readonly IDeviceSettingsRepository _deviceSettingsRepository;
        private readonly ICalendarRepository _calendarRepository;
        private readonly ICustomerSettingsService _customerSettingsService;

        public UserSettingsService(
            IUserSettingsRepository userSettingsRepository,
            IMessageSettingsService messageSettingsService,
            IDeviceSettingsRepository deviceSettingsRepository, 
            ICalendarRepository calendarRepository,
            ICustomerSettingsService customerSettingsService)
        {
            _userSettingsRepository = userSettingsRepository;
            _messageSettingsService = messageSettingsService;
            _deviceSettingsRepository = deviceSettingsRepository;
            _calendarRepository = calendarRepository;
            _customerSettingsService = customerSettingsService;
        }

        /// <summary>
        /// Only Tabs, Timezone and three flags are read from the stored JSON. Id, CustomerId,
        /// DeviceSettings and Support always come from the current user, device and customer. Flags
        /// that are missing default to true for ReduceEventBrightness and AskTimezoneChange, and to
        /// false for ShowFolderStructureOnNavigation.
        /// </summary>
        public UserSettingContainer Get(User user, Device? device)
        {
            ArgumentNullException.ThrowIfNull(user);

            var result = new UserSettingContainer
            {
                Id = (long)SettingsType.Default,
                CustomerId = (long)user.CustomerId
            };
            var userSettingData = _userSettingsRepository.Get(user.Id);

            result.DeviceSettings = GetDeviceSettingData(device);

            var customerSettings = _customerSettingsService.Get(user.CustomerId);
            result.Support = customerSettings?.Support;

            if (!string.IsNullOrEmpty(userSettingData?.Json))
            {
                var userSettingContainer = JsonConvert.DeserializeObject<UserSettingContainer>(userSettingData.Json);
                if (userSettingContainer != null)
                {
                    result.Tabs = userSettingContainer.Tabs;
                    result.Timezone = userSettingContainer.Timezone;
                    result.ReduceEventBrightness = userSettingContainer.ReduceEventBrightness.GetValueOrDefault(true);
                    result.AskTimezoneChange = userSettingContainer.AskTimezoneChange.GetValueOrDefault(true);
                    result.ShowFolderStructureOnNavigation = userSettingContainer.ShowFolderStructureOnNavigation.GetValueOrDefault(false);
                }
            }
            else
            {
                // Without stored user JSON, the tabs come from the customer, or stay null when the
                // customer has no settings.
                result.Tabs = customerSettings?.Tabs;
                result.ShowFolderStructureOnNavigation = false;
            }

            return result;
        }

        public DeviceSettingData GetUserDeviceSettings(User user, Device? device)
        {
            return GetDeviceSettingData(device);
        }

        /// <summary>
        /// Falls back to defaults with empty push and sound notification objects when there is no
        /// device, no stored JSON, or JSON that deserializes to null. Callers therefore never
        /// receive null.
        /// </summary>
        private DeviceSettingData GetDeviceSettingData(Device? device)
        {
            DeviceSettingData? data = null;

            if (device != null)
            {
                var deviceSetting = _deviceSettingsRepository.Get(device.Id);

                if (!string.IsNullOrEmpty(deviceSetting?.Json))
                {
                    data = JsonConvert.DeserializeObject<DeviceSettingData>(deviceSetting.Json);
                }
            }

            if (data == null)
            {
                data = GetDefaultDeviceSettingData();
            }

            return data;
        }

        private static DeviceSettingData GetDefaultDeviceSettingData()
        {
            return new DeviceSettingData
            {
                PushNotifications = new(),
                SoundNotifications = new()
            };
        }

        /// <summary>
        /// Device settings are written per user and device before the user record, and a container
        /// without DeviceSettings stores the defaults. The customer check only makes sure defaults
        /// exist; it does not change existing customer settings.
        /// </summary>
        public void Save(User user, Device? device, UserSettingContainer container)
        {
            ArgumentNullException.ThrowIfNull(user);
            ArgumentNullException.ThrowIfNull(container);

            if (device != null)
            {
                _deviceSettingsRepository.Save(new DeviceSetting
                {
                    UserId = user.Id,
                    DeviceId = device.Id,
                    Json = JsonConvert.SerializeObject(container.DeviceSettings ?? GetDefaultDeviceSettingData())
                });
            }

            var customerSettings = _customerSettingsService.Get(user.CustomerId);
            if (customerSettings == null)
            {
                _customerSettingsService.SaveDefault(user.CustomerId);
            }

            Save(user, container);
        }


        /// <summary>
        /// Unlike Get(User, Device?), this returns the stored container as deserialized, including
        /// its own Id and CustomerId. It only normalizes a null ShowFolderStructureOnNavigation to
        /// false. With no stored JSON, the result holds just Id and CustomerId.
        /// </summary>
        public UserSettingContainer Get(User user)
        {
            ArgumentNullException.ThrowIfNull(user);

            var result = new UserSettingContainer
            {
                Id = (long)SettingsType.Default,
                CustomerId = (long)user.CustomerId
            };
            var userSettingData = _userSettingsRepository.Get(user.Id);
            if (!string.IsNullOrEmpty(userSettingData?.Json))
            {
                result = JsonConvert.DeserializeObject<UserSettingContainer>(userSettingData.Json);
                result.ShowFolderStructureOnNavigation = result.ShowFolderStructureOnNavigation.GetValueOrDefault();
            }

            return result;
        }

        /// <summary>
        /// The whole container is serialized into the user's single JSON record, including
        /// DeviceSettings and every other field.
        /// </summary>
        public void Save(User user, UserSettingContainer container)
        {
            ArgumentNullException.ThrowIfNull(user);

            var json = JsonConvert.SerializeObject(container);

            _userSettingsRepository.Save(new UserSetting
            {
                UserId = user.Id, Json = json
            });
        }

        public CalendarTimeZone? GetTimeZone(User user)
        {
            var timezoneId = GetTimeZoneId(user);
            if (timezoneId != null)
            {
                return _calendarRepository.GetTimeZonesById((long)timezoneId);
            }
            return null;
        }

        /// <summary>
        /// Reads the timezone through Get(User), so it sees the stored container rather than the
        /// merged view. A null result means neither the user nor the customer has a zone set.
        /// </summary>
        public long? GetTimeZoneId(User user)
        {
            var usersTimezone = Get(user).Timezone;
            if (usersTimezone == null)
            {
                var orgTimeZoneId = _customerSettingsService.Get(user.CustomerId)?.TimeZoneId;
                return orgTimeZoneId == null ? null : orgTimeZoneId;
            }

            return usersTimezone.Id;
        }
    }
}
