/*
 * Loads, caches and saves one global settings record stored as JSON under a fixed customer id, and
 * overlays it with client credentials, a computed logo URL and action-type priorities read from
 * other repositories. GetSettings and Save take a shared lock and build their data through
 * GetSettingsInternal. On the first read, GetSettingsInternal also stores default view settings.
 * Save applies one kind of change, chosen by container type, persists the JSON where that change
 * lives in it, and refreshes the cache entry. GetCacheSettings serves that entry and rebuilds it
 * under the lock when it is empty.
 */
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Newtonsoft.Json;
using Storage.Server.Common;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.MenuTails;
using Storage.Server.Dal.Settings;
using Storage.Server.Dal.Settings.Entities;
using Storage.Server.Dal.UserActions;
using Storage.Server.Dal.UserActions.Entities;
using Storage.Server.Services.Impl.Helpers;
using Storage.Server.Services.Settings;
using Storage.Server.Services.Settings.Entities;
using Storage.Server.Services.UserActions.Entities;

namespace Storage.Server.Services.Impl.Settings
{
    public sealed partial class CommonSettingsService : ICommonSettingsService
    {
        private readonly IMessageSettingsService _messageSettingsService;
        private readonly ICustomerSettingsRepository _customerSettingsRepository;
        private readonly IBusManager _bus;
        private readonly IClientsRepository _clientsRepository;
        private readonly IUserActionRepository _userActionRepository;
        private readonly IMenuTailsRepository _menuTailsRepository;

        /// <summary>
        /// Every read and write of the global record in this class uses this id, which keeps it
        /// apart from per-customer rows in the same repository.
        /// </summary>
        private const int commonSettingId = -1;
        /// <summary>
        /// Holds a single entry under the key "settings", written with a lifetime of 60 by Save and
        /// GetCacheSettings; GetSettings neither reads nor writes it.
        /// </summary>
        private ICache<CommonSettingsData> _settings;
        /// <summary>
        /// Serializes Save, GetSettings and cache rebuilds, so one call's read, change and persist
        /// sequence does not interleave with another's.
        /// </summary>
        private readonly object _sync = new object();

        public CommonSettingsService(ICustomerSettingsRepository customerSettingsRepository, ISingleRmqBus singleRmqBus,
            IMessageSettingsService messageSettingsService, IClientsRepository clientsRepository,
            IUserActionRepository userActionRepository, IMenuTailsRepository menuTailsRepository)
        {
            _customerSettingsRepository = customerSettingsRepository;
            _bus = singleRmqBus;
            _messageSettingsService = messageSettingsService;
            _clientsRepository = clientsRepository;
            _userActionRepository = userActionRepository;
            _menuTailsRepository = menuTailsRepository;
            _settings = new Cache<CommonSettingsData>();
        }

        /// <summary>
        /// For the default culture "" and for "en", reads the JSON under key and, if it parses and
        /// has types, replaces dic[culture] with a new map. Type keys are matched to UserActionType
        /// ignoring case, and keys that match nothing are dropped. A culture whose data is empty or
        /// unparsable keeps whatever dic already held.
        /// </summary>
        private void InitLocalizations(string key, Dictionary<string, Dictionary<UserActionType, string>> dic)
        {
            var cultures = new List<string> { "", "en" };
            foreach (var culture in cultures)
            {
                var data = _messageSettingsService.GetByKey(key, culture);
                if (!string.IsNullOrEmpty(data)
                    && JsonHelper.TryParseJson(data, out UserActionLocalizationContainer localization)
                    && localization.Types.FastAny())
                {
                    var dicTranslate = new Dictionary<UserActionType, string>();
                    foreach (var info in localization.Types)
                    {
                        if (Enum.TryParse(info.Key, true, out UserActionType type))
                            dicTranslate[type] = info.Value;
                    }
                    dic[culture] = dicTranslate;
                }
            }
        }

        /// <summary>
        /// Every call rebuilds the settings from the repositories; culture only changes the
        /// action-type names in UserActionPriority.
        /// </summary>
        public CommonSettingsData GetSettings(string culture = "ru")
        {
            lock (_sync)
            {
                return GetSettingsInternal(culture);
            }
        }

        public void Save(CommonSettingsDataContainer container)
        {
            ArgumentNullException.ThrowIfNull(container, nameof(container));

            lock (_sync)
            {
                // Built with the default culture "ru", so the copy cached at the end of Save
                // carries "ru" action-type names.
                var settings = GetSettingsInternal();

                switch (container.Type)
                {
                    case CommonSettingType.Commands:
                        // TeamSettings is the instance that SwitchTeamAccess mutates, so read IsEnabled
                        // from it before that call; reading it afterwards would always match the
                        // new value.
                        var old = settings.TeamSettings.IsEnabled;
                        SwitchTeamAccess(container, settings);
                        if (!old && container.Data.TeamSettings.IsEnabled) // передаем данные о юзерах только при первом включении тимспейса
                            _bus.Publish(new StartExportUserOtherSystemMessage());
                        PersistSettings(settings);
                        break;
                    case CommonSettingType.CommonViewSettings:
                        SetCommonView(container, settings);
                        PersistSettings(settings);
                        break;
                    // Priority levels are written straight to the action-type repository rather
                    // than into the JSON, because GetSettingsInternal reloads them from there on
                    // every build.
                    case CommonSettingType.UserActionPriority:
                        foreach (var item in container.Data.UserActionPriority)
                        {
                            _userActionRepository.UpdateActionTypeLevel((int)item.Level, item.Id);
                        }
                        break;
                }
                // Runs for every container type, including values no case handles, which leave the
                // settings unchanged.
                _settings.SetValue("settings", settings, 60);
            }
        }

        /// <summary>
        /// Keeps the stored version number, or 0 when no row exists, and replaces the JSON with the
        /// whole serialized settings object; how Version is used on save is up to the repository.
        /// </summary>
        private void PersistSettings(CommonSettingsData settings)
        {
            var currentSettings = _customerSettingsRepository.Get(commonSettingId);
            var version = currentSettings?.Version ?? 0;

            var dataToSave = new CustomerSetting
            {
                CustomerId = commonSettingId,
                Json = JsonConvert.SerializeObject(settings),
                Version = version,
            };

            _customerSettingsRepository.Save(dataToSave);
        }

        /// <summary>
        /// The name must be non-blank and at most 128 characters, so a 129-character name throws
        /// 55008. The stored view settings are replaced by the incoming object as a whole, not
        /// merged field by field.
        /// </summary>
        private static void SetCommonView(CommonSettingsDataContainer container, CommonSettingsData settings)
        {
            if (container?.Data?.CommonViewSettings == null)
                throw new ApiException(ApiStatusCode.BadRequest, 51012, "EmptyParameter");

            if (string.IsNullOrWhiteSpace(container.Data.CommonViewSettings.Name) || container.Data.CommonViewSettings.Name.Length > 128)
                throw new ApiException(ApiStatusCode.BadRequest, 55008, "WrongCommonViewSettingsName");

            settings.CommonViewSettings = container.Data.CommonViewSettings;
        }

        /// <summary>
        /// Both checks run before anything is changed, so a rejected request leaves settings and
        /// the menu untouched. The module URL is set only when enabling; disabling leaves the menu
        /// URL as it was, while the stored Url takes whatever was sent.
        /// </summary>
        private void SwitchTeamAccess(CommonSettingsDataContainer container, CommonSettingsData settings)
        {
            if (container?.Data?.TeamSettings == null)
                throw new ApiException(ApiStatusCode.BadRequest, 51012, "EmptyParameter");

            if (container.Data.TeamSettings.IsEnabled && string.IsNullOrEmpty(container.Data.TeamSettings.Url))
                throw new ApiException(ApiStatusCode.BadRequest, 55007, "NotSetCommandUrl");

            if (container.Data.TeamSettings.IsEnabled)
                _menuTailsRepository.SetModuleUrl(Contracts.Chat.V2.Contacts.Modules.Team, container.Data.TeamSettings.Url);

            settings.TeamSettings.IsEnabled = container.Data.TeamSettings.IsEnabled;
            settings.TeamSettings.Url = container.Data.TeamSettings.Url;
        }

        /// <summary>
        /// The first lookup is done without the lock. Threads that miss at the same moment each
        /// rebuild the settings in turn, and the last one to finish sets the entry.
        /// </summary>
        public CommonSettingsData GetCacheSettings()
        {
            var settings = _settings["settings"];

            if (settings == null)
            {
                lock (_sync)
                {
                    settings = GetSettingsInternal();
                    _settings.SetValue("settings", settings, 60);
                }
            }

            return settings;
        }

        /// <summary>
        /// Steps: load the stored JSON or start empty, ensure TeamSettings exists, copy credentials
        /// from the "commands" client (falling back to "team"), seed and save default view settings
        /// if missing, derive the logo URL, then replace the priorities.
        /// </summary>
        private CommonSettingsData GetSettingsInternal(string culture = "ru")
        {
            var existingCustomerSettings = _customerSettingsRepository.Get(commonSettingId);

            CommonSettingsData settings;
            if (existingCustomerSettings is null || string.IsNullOrEmpty(existingCustomerSettings.Json))
            {
                settings = new CommonSettingsData { TeamSettings = new() };
            }
            else
            {
                settings = JsonConvert.DeserializeObject<CommonSettingsData>(existingCustomerSettings.Json);
            }

            // Stored JSON may lack TeamSettings, and SwitchTeamAccess and the credential copy
            // below write its fields directly, so it must be non-null here.
            if (settings.TeamSettings == null)
            {
                settings.TeamSettings = new();
            }

            var client = _clientsRepository.GetByApplicationKey("commands") ?? _clientsRepository.GetByApplicationKey("team");
            if (client != null)
            {
                settings.TeamSettings.ClientSecret = client.ClientSecret;
                settings.TeamSettings.ClientId = client.ClientId;
            }

            // Because this branch saves, a plain read has a write side effect the first time;
            // afterwards the stored JSON contains view settings and this branch is skipped.
            if (settings.CommonViewSettings == null)
            {
                settings.CommonViewSettings = InitCommonViewSettings();
                var commonViewVersion = existingCustomerSettings?.Version ?? 0;
                existingCustomerSettings = new CustomerSetting
                {
                    CustomerId = commonSettingId,
                    Version = commonViewVersion,
                };
                existingCustomerSettings.Json = JsonConvert.SerializeObject(settings);
                _customerSettingsRepository.Save(existingCustomerSettings);
            }

            // For example, MainLogoId 42 gives "{ApiUrl}/v1/files/stream?id=42", with ApiUrl taken
            // from message settings or its default. Ids of 0 or below leave MainLogoUrl as it was
            // deserialized.
            if (settings.CommonViewSettings.MainLogoId > 0)
            {
                settings.CommonViewSettings.MainLogoUrl = $"{_messageSettingsService.GetDefault(MessageKeys.ApiUrl, MessageKeys.ApiUrlDefault)}/v1/files/stream?id={settings.CommonViewSettings.MainLogoId}";
            }

            if (settings.UserActionPriority == null)
            {
                settings.UserActionPriority = new ();
            }

            // Whatever was deserialized is replaced by the repository's list, fetched with the
            // fixed arguments 10000, 0 and an empty string. TypeCode is parsed case-sensitively
            // here, unlike in InitLocalizations, and codes that fail to parse become Unknown.
            settings.UserActionPriority = _userActionRepository
                .GetActionTypes(10000, 0, string.Empty, culture)
                .Select(x => new UserActionPriorityItem
                {
                    Id = x.Id,
                    Type = Enum.TryParse(x.TypeCode, out UserActionType userActionType) ? userActionType : UserActionType.Unknown,
                    TypeName = x.Name,
                    Level = (UserActionPriorityLevel)x.Level,
                    ModuleName = x.System
                }).ToList();

            return settings;
        }

        /// <summary>
        /// Used only when the stored settings have no view settings; the result is saved right away
        /// by GetSettingsInternal.
        /// </summary>
        private static CommonViewSettings InitCommonViewSettings()
        {
            return new CommonViewSettings
            {
                Name = "Офис",
                BrandColor = "#118eef"
            };
        }
    }
}
