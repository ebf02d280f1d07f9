/*
 * Builds and stores the settings payload a client receives for each user and device, and switches
 * the scheme of stored service URLs. GetCommonSettings serves a response from a string-keyed cache
 * and refreshes a few changing fields on a hit. On a miss it assembles the response from message
 * settings, user and customer settings, module access and calendar data, then caches it. Save
 * merges a partial request into the stored user settings, logs the action and empties the whole
 * cache so later reads rebuild. GetCommonSettings itself calls Save when it rewrites a stored
 * time-zone id through TimeZonesMap, and that clears the cache before the new entry is stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Http;
using Storage.HostBase;
using Storage.Server.Common;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Controllers.Common;
using Storage.Server.Controllers.Extensions;
using Storage.Server.Controllers.Models.Settings;
using Storage.Server.Dal.UserActions.Entities;
using Storage.Server.Services;
using Storage.Server.Services.UserActions;
using Storage.Server.Services.Settings;
using Storage.Server.Services.Customers;
using Storage.Server.Services.Events;
using Storage.Server.Services.Settings.Entities;
using Storage.Server.Services.Users;
using Storage.Server.Services.Auth;
using Storage.Server.Services.Settings.Entities.CustomerSetting;
using Storage.Server.Services.Impl.Mappings;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Entities.Calendar;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Services.Impl.Helpers;
using Storage.Server.Services.Impl.Settings;

namespace Storage.Server.Controllers.Services.Impl
{
	/// <summary>
	/// Holds no per-request state. The cache is the only data shared between calls, and each public
	/// method reads the caller from the identity passed to it.
	/// </summary>
	public sealed class LocalSettingsService : ILocalSettingsService
	{
		private readonly IUserSettingsService _userSettingsService;
		private readonly IUserActionService _actionService;
		private readonly IMessageSettingsService _messageSettingsService;

		private readonly IModuleAccessService _moduleAccessService;
		private readonly IModuleUrlDataService _moduleUrlDataService;
		/// <summary>
		/// Entries are keyed "userId:host", or "-1:host" when anonymous, and hold the full response
		/// object. A cache hit hands out that same object and changes it in place.
		/// </summary>
		private readonly Storage.Server.Services.ICache<string, DeviceSettingsResponse> _cache;
		private readonly ICommonSettingsService _commonSettingsService;
		private readonly ICalendarService _calendarService;
		private readonly ICustomerSettingsService _customerSettingsService;
		private readonly IUserService _userService;
		private readonly ICustomersService _customersService;

		public LocalSettingsService(
			IUserSettingsService userSettingsService,
			IUserActionService actionService,
			IMessageSettingsService messageSettingsService,
			ICache<string, DeviceSettingsResponse> cache,
			IModuleAccessService moduleAccessService,
			IModuleUrlDataService moduleUrlDataService,
			ICommonSettingsService commonSettingsService,
			ICalendarService calendarService,
			ICustomerSettingsService customerSettingsService,
			IUserService userService,
			ICustomersService customersService

			)
		{
			_userSettingsService = userSettingsService;
			_actionService = actionService;
			_messageSettingsService = messageSettingsService;
			_cache = cache;
			_moduleAccessService = moduleAccessService;
			_moduleUrlDataService = moduleUrlDataService;
			_commonSettingsService = commonSettingsService;
			_calendarService = calendarService;
			_customerSettingsService = customerSettingsService;
			_userService = userService;
			_customersService = customersService;
		}

		public void SaveCommonSettings(User user, bool value)
		{
			if (!user.IsSuperAdmin())
				throw new ApiException(ApiStatusCode.NoRights, 51006, "NoRights");

			ReplaceSslUrl(MessageKeys.DrawUrl, value);
			ReplaceSslUrl(MessageKeys.ApiUrl, value);
			ReplaceSslUrl(MessageKeys.SiteUrl, value);
			ReplaceSslUrl(MessageKeys.DocumentServerUrl, value);
			ReplaceSslUrl(MessageKeys.AdminUrl, value);
			ReplaceSslUrl(MessageKeys.MailUrl, value);
			ReplaceSslUrl(MessageKeys.CalendarUrl, value);
			ReplaceSslUrl(MessageKeys.ContactsUrl, value);
		}

		/// <summary>
		/// Reads the current value and writes it back through Add only when its scheme must change,
		/// so a repeated call with the same flag writes nothing.
		/// </summary>
		private void ReplaceSslUrl(string key, bool ssl)
		{
			var value = _messageSettingsService.GetByKey(key);
			if (ssl)
			{
				if (value.StartsWith("http://"))
					_messageSettingsService.Add(key, value.Replace("http://", "https://"), string.Empty);
			}
			else
			{
				if (value.StartsWith("https://"))
					_messageSettingsService.Add(key, value.Replace("https://", "http://"), string.Empty);
			}
		}

		/// <summary>
		/// GetCommonSettings uses this lookup for ids below 142. A stored id found here, such as
		/// 12, is replaced by its value, 169, and saved back. Keys run from 2 to 141, but 1, 33,
		/// 79, 118 and 137 are absent, so those ids stay as they are.
		/// </summary>
		public static Dictionary<long, int> TimeZonesMap = new Dictionary<long, int>()
		{
			{2 , 142},
			{3 , 456},
			{4 , 144},
			{5 , 470},
			{6 , 152},
			{7 , 456},
			{8 , 152},
			{9 , 155},
			{10, 155},
			{11, 155},
			{12, 169},
			{13, 155},
			{14, 155},
			{15, 169},
			{16, 169},
			{17, 169},
			{18, 195},
			{19, 195},
			{20, 195},
			{21, 218},
			{22, 218},
			{23, 218},
			{24, 218},
			{25, 218},
			{26, 195},
			{27, 240},
			{28, 240},
			{29, 218},
			{30, 218},
			{31, 218},
			{32, 240},
			{34, 240},
			{35, 240},
			{36, 240},
			{37, 240},
			{38, 240},
			{39, 240},
			{40, 240},
			{41, 240},
			{42, 265},
			{43, 265},
			{44, 265},
			{45, 269},
			{46, 269},
			{47, 272},
			{48, 272},
			{49, 272},
			{50, 272},
			{51, 305},
			{52, 305},
			{53, 305},
			{54, 305},
			{55, 305},
			{56, 305},
			{57, 315},
			{58, 315},
			{59, 315},
			{60, 315},
			{61, 315},
			{62, 315},
			{63, 315},
			{64, 315},
			{65, 315},
			{66, 315},
			{67, 315},
			{68, 315},
			{69, 315},
			{70, 315},
			{71, 324},
			{72, 324},
			{73, 324},
			{74, 324},
			{75, 324},
			{76, 324},
			{77, 324},
			{78, 324},
			{80, 340},
			{81, 340},
			{82, 340},
			{83, 340},
			{84, 340},
			{85, 340},
			{86, 340},
			{87, 340},
			{88, 351},
			{89, 352},
			{90, 352},
			{91, 352},
			{92, 352},
			{93, 364},
			{94, 364},
			{95, 366},
			{96, 367},
			{97, 367},
			{98, 367},
			{99, 375},
			{100, 376},
			{101, 376},
			{102, 376},
			{103, 376},
			{104, 376},
			{105, 376},
			{106, 385},
			{107, 385},
			{108, 385},
			{109, 385},
			{110, 385},
			{111, 385},
			{112, 471},
			{113, 401},
			{114, 401},
			{115, 401},
			{116, 401},
			{117, 401},
			{119, 407},
			{120, 410},
			{121, 410},
			{122, 410},
			{123, 420},
			{124, 420},
			{125, 420},
			{126, 420},
			{127, 420},
			{128, 428},
			{129, 420},
			{130, 420},
			{131, 420},
			{132, 428},
			{133, 441},
			{134, 428},
			{135, 428},
			{136, 428},
			{138, 441},
			{139, 441},
			{140, 466},
			{141, 466}
		};

		/// <summary>
		/// Returns the settings for the caller on the given host. A null identity is treated as
		/// anonymous: it gets user id -1 and only the host-wide and login-page parts.
		/// </summary>
		public DeviceSettingsResponse GetCommonSettings(UserIdentity currentIdentity, string host)
		{
			var user = currentIdentity?.User;
			var identity = user?.Id ?? -1;
			var key = $"{identity}:{host}";

			// The cache key is the user id, or "-1" for anonymous callers, together with the host.
			// Anonymous callers from the same host therefore share one entry.
			var cachedSettings = _cache[key];
			if (cachedSettings != null)
			{
				// Customer link and folder-structure options, the device's notification settings
				// and the login page are copied onto the cached entry on every hit, so their
				// changes show up without waiting for the entry to expire.
				if (user != null)
				{
					var deviceSettings = _userSettingsService.Get(user, currentIdentity.Device).DeviceSettings;
					cachedSettings.DeviceSettings = new DeviceSettingDataModel
					{
						SoundNotifications = deviceSettings.SoundNotifications,
						PushNotifications = deviceSettings.PushNotifications
					};
					var customerSettings = _customerSettingsService.Get(user.CustomerId);
					cachedSettings.ExternalLinkSettings = customerSettings.ExternalLinksSettings;
					cachedSettings.ShowFolderStructureOnNavigation = customerSettings.ShowFolderStructureOnNavigation;
				}

				cachedSettings.LoginPage = _commonSettingsService.GetCacheSettings().LoginPageSettings;
				return cachedSettings;
			}

			User actualUser = null;
			// The user is reloaded by id so that the culture comes from the stored record rather
			// than the identity. If the lookup yields nothing, the culture falls back as if the
			// caller were anonymous.
			if (user != null)
				actualUser = _userService.GetByIds(new List<long> { user.Id }, false).FirstOrDefault();

			var culture = GetCulture(actualUser);

			var result = GetDeviceSettingsResponse(user, culture, host);
			result.Culture = culture;
			result.AuthType = HostBaseConstants.EsiaType.ToString();
			result.AppType = _messageSettingsService.GetDefault(MessageKeys.AppType, MessageKeys.AppTypeDefault);
			result.LoginPage = _commonSettingsService.GetCacheSettings().LoginPageSettings;
			result.IsEnableRoleAccessRights = MessageSettingsHelper.IsEnableRoleAccessRights(_messageSettingsService);
			// If the stored value does not parse as a boolean, IsCrypt keeps the response default.
			// The same holds for Partial below.
			if (bool.TryParse(_messageSettingsService.GetDefault("isCrypt", "false"), out var isCrypt))
				result.IsCrypt = isCrypt;
			if (bool.TryParse(_messageSettingsService.GetDefault("partial.upload", "true"), out var partial))
				result.Partial = partial;
			// Anonymous callers get only the login-page module URLs. For a signed-in user this
			// list is replaced below by GetModuleUrls.
			result.ModuleSettings = new ModuleSettingsDataModel { ModuleUrls = _moduleUrlDataService.GetLoginPage(culture, host).ToList() };

			if (user != null)
			{
				var settings = _userSettingsService.Get(user, currentIdentity.Device);

				var customerSettings = _customerSettingsService.Get(user.CustomerId);

				var uri = _messageSettingsService.GetDefault(MessageKeys.AdminUrl, MessageKeys.AdminUrlDefault);
				// "/profile" is an absolute path, so any path part of the admin URL is dropped and
				// only its scheme, host and port remain.
				result.ProfileUrl = new RsParameter<string>(new Uri(new Uri(uri), "/profile").AbsoluteUri);
				var modulesAccess = _moduleAccessService.GetUserAccess(user);
				result.ModuleSettings.ModulesAccess = modulesAccess.Select(x => x.ToString()).ToList();
				result.ModuleSettings.ModuleUrls = _moduleUrlDataService.GetModuleUrls(culture, user, host).ToList();

				// Tabs stays null when the stored settings have none, instead of becoming an empty
				// list.
				result.Tabs = settings.Tabs?.Select(x => x.Map()).ToList();
				result.Support = settings.Support;
				result.DeviceSettings = new DeviceSettingDataModel
				{
					SoundNotifications = settings.DeviceSettings.SoundNotifications,
					PushNotifications = settings.DeviceSettings.PushNotifications
				};
				result.CreateRoomsRight = _customerSettingsService.HasRoomsAccess(user.CustomerId, user.Roles.Select(x => x.Id));

				// если настроек ещё нет, то ставим пояс клиента или utc
				if (settings.Timezone == null)
				{
					// When neither a customer zone nor a UTC zone is found, Timezone stays null.
					// The response then keeps the empty UserTimezone set by
					// GetDeviceSettingsResponse.
					var defaultTimezoneId = customerSettings.TimeZoneId ?? _calendarService.GetUtcTimeZone()?.Id;
					settings.Timezone = defaultTimezoneId.HasValue ? new UserTimezone() { Id = defaultTimezoneId.Value } : null;
				}

				if (settings.Timezone != null)
				{
					//Баг с часовыми поясами до 141
					if (settings.Timezone.Id < 142 && TimeZonesMap.TryGetValue(settings.Timezone.Id, out var id))
					{
						// Each remap is persisted through Save, which also clears the whole cache.
						// This runs before the cache write at the end, so the new entry is not
						// lost. If both ids are remapped, Save runs twice.
						settings.Timezone.Id = id;
						Save(new DeviceSettingsResponse
						{
							Timezone = settings.Timezone,
						}, currentIdentity);
					}
					// The second zone is remapped only while it is enabled; a disabled second id
					// below 142 is kept as stored.
					if (settings.Timezone.SecondEnabled && settings.Timezone.SecondId < 142 && TimeZonesMap.TryGetValue(settings.Timezone.SecondId, out var secondId))
					{
						settings.Timezone.SecondId = secondId;
						Save(new DeviceSettingsResponse
						{
							Timezone = settings.Timezone,
						}, currentIdentity);
					}

					var timezone = _calendarService.GetTimeZonesById(settings.Timezone.Id);
					// An id the calendar service does not know yields a null Name rather than an
					// error.
					settings.Timezone.Name = timezone?.Name;
					
					// A SecondId of 0 means there is no second zone, so no lookup is made. An
					// unknown second id leaves SecondTimezoneName unchanged.
					if (settings.Timezone.SecondId != 0)
					{
						var secondTimezone = _calendarService.GetTimeZonesById(settings.Timezone.SecondId);
						if(secondTimezone != null)
							settings.Timezone.SecondTimezoneName = secondTimezone.Name;
					}
					
					result.Timezone = settings.Timezone;
				}

				result.ExternalLinkSettings = customerSettings.ExternalLinksSettings;
				result.ReduceEventBrightness = settings.ReduceEventBrightness;
				result.AskTimezoneChange = settings.AskTimezoneChange;
				result.ShowFolderStructureOnNavigation = customerSettings.ShowFolderStructureOnNavigation;
			}

			// Entries for signed-in users live 120 minutes. Anonymous entries live 1200
			// minutes.
			var minutes = 120;
			if (identity == -1)
				minutes = 1200;
			// SetValue takes seconds: 120 minutes gives 7200 seconds, and 1200 minutes gives
			// 72000.
			_cache.SetValue(key, result, minutes * 60);

			return result;
		}
		
		/// <summary>
		/// Picks the first non-blank culture in this order: the user's own, then the user's
		/// customer's, then the default culture from message settings. With no user, only the last
		/// applies.
		/// </summary>
		private string GetCulture(User actualUser)
		{
			var culture = actualUser?.Culture;
			if (string.IsNullOrWhiteSpace(culture) && actualUser != null)
				culture = _customersService.GetById(actualUser.CustomerId)?.Culture;
			if (string.IsNullOrWhiteSpace(culture))
				culture = _messageSettingsService.GetDefaultCulture();

			return culture;
		}

		/// <summary>
		/// Возвращает объект настроек с необходимыми значениями
		/// </summary>
		/// <param name="user">Пользователь</param>
		/// <param name="culture">Культура</param>
		/// <param name="host">Хост из запроса</param>
		private DeviceSettingsResponse GetDeviceSettingsResponse(User user, string culture, string host)
		{
			// Builds the base response shared by signed-in and anonymous callers. It holds the
			// user id (-1 when there is none), an empty time zone, and the document server and
			// site URLs, each falling back to its default constant.
			var documentServer = _messageSettingsService.GetDefault(MessageKeys.DocumentServerUrl, MessageKeys.DocumentServerUrlDefault);
			var site = _messageSettingsService.GetDefault(MessageKeys.SiteUrl, MessageKeys.SiteUrlDefault);
			return new DeviceSettingsResponse
			{
				UserId = user?.Id ?? -1,
				Timezone = new UserTimezone(),
				DocumentServer = new RsParameter<string>(documentServer),
				WebSite = new RsParameter<string>(site),
			};
		}
		
		/// <summary>
		/// Merges a partial update into the caller's stored settings for the current device. The
		/// identity must carry a user, and a null request is rejected with BadRequest. Returns true
		/// whenever it completes without an exception.
		/// </summary>
		public bool Save(DeviceSettingsResponse request, UserIdentity currentIdentity)
		{
			if (request == null)
				throw new ApiException(ApiStatusCode.BadRequest);

			var user = currentIdentity.User;
			var settings = _userSettingsService.Get(user, currentIdentity.Device);
			settings.UserId = user.Id;
			settings.CustomerId = user.CustomerId;

			// A time zone is taken only when the request carries an id that the calendar service
			// finds; otherwise the stored zone stays. The request's own object becomes the stored
			// zone, with its Name overwritten from the lookup.
			if (request.Timezone?.Id is { } timezoneId)
			{
				var timezone = _calendarService.GetTimeZonesById(timezoneId);
				if (timezone != null)
				{
					settings.Timezone = request.Timezone;
					settings.Timezone.Name = timezone.Name;
				}
			}

			// Null in any of these flags means "keep the stored value", so a client can send only
			// the fields it changes.
			settings.ReduceEventBrightness = request.ReduceEventBrightness ?? settings.ReduceEventBrightness;
			settings.AskTimezoneChange = request.AskTimezoneChange ?? settings.AskTimezoneChange;
			settings.ShowFolderStructureOnNavigation = request.ShowFolderStructureOnNavigation ?? settings.ShowFolderStructureOnNavigation;

			var deviceSettingDataModel = request.DeviceSettings;
			// Notification settings are replaced as a pair when present; there is no per-field
			// merge.
			if (deviceSettingDataModel != null)
				settings.DeviceSettings = new DeviceSettingData
				{
					SoundNotifications = deviceSettingDataModel.SoundNotifications,
					PushNotifications = deviceSettingDataModel.PushNotifications
				};

			// The action is logged with the full request before the settings are persisted.
			_actionService.LogUserActions(user.Id, UserActionType.UpdateUserSettings, request, $"Сохранил настройки устройства", EntityTypes.User, user.Id);

			_userSettingsService.Save(user, currentIdentity.Device, settings);
			// Clears every entry, not just this user's, so no cached response for any user or host
			// keeps the old settings. The next GetCommonSettings call rebuilds from storage.
			_cache.Clear();

			return true;
		}
	}
}
