/*
 * Stores, validates and returns DLP settings for customers, where each record pairs a primary ICAP
 * server kept in columns with an options JSON blob holding timeouts, file-type rules, headers and
 * extra servers. Save runs a fixed pipeline: Normalize trims and deduplicates input, Validate
 * enforces per-mode rules, an optional TCP probe checks that some ICAP endpoint answers, access is
 * checked, and then MapToEntity merges the new options into the stored JSON. MergeOptions keeps
 * JSON keys this code does not know about. Reads go through MapToDto, which lays the stored JSON
 * over CreateDefaultOptions so missing keys get defaults.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Storage.Server.Common;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts.Dlp;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal;
using Storage.Server.Dal.Settings;
using Storage.Server.Dal.Settings.Entities;
using Storage.Server.Services.Dlp;
using Storage.Server.Services.Users;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;

namespace Storage.Server.Services.Impl.Dlp
{
    /// <inheritdoc />
    public sealed class DlpSettingsService : IDlpSettingsService
    {
        /// <summary>
        /// Only Save, GetById and Delete use these fields; the mapping, normalization and
        /// validation helpers are static and use no state.
        /// </summary>
        private readonly IDlpSettingsRepository _repository;
        private readonly ILogger _logger;
        /// <summary>
        /// Read only for the SkipValidateDlp flag, which decides whether Save probes the ICAP
        /// servers over the network.
        /// </summary>
        private readonly IMessageSettingsService _messageSettingsService;
        /// <summary>
        /// Consulted only by EnsureCustomerAccess to decide whether the caller's roles grant admin
        /// rights over a given customer.
        /// </summary>
        private readonly IAdminService _adminService;

        /// <summary>
        /// Создаёт экземпляр сервиса с настройками DLP.
        /// </summary>
        /// <param name="repository">Репозиторий настроек DLP.</param>
        /// <param name="logger">Логгер.</param>
        /// <param name="messageSettingsService">Сервис настроек сообщений.</param>
        /// <param name="adminService">Сервис проверки прав администратора.</param>
        public DlpSettingsService(
            IDlpSettingsRepository repository,
            ILogger<DlpSettingsService> logger,
            IMessageSettingsService messageSettingsService,
            IAdminService adminService)
        {
            _repository = repository;
            _logger = logger;
            _messageSettingsService = messageSettingsService;
            _adminService = adminService;
        }

        /// <summary>
        /// Access gate shared by GetById, Save and Delete; it throws NoRights (51006) when the user
        /// is not an admin of customerId and otherwise returns normally.
        /// </summary>
        private void EnsureCustomerAccess(User currentUser, int customerId)
        {
            // A null user skips the role check entirely and returns, so callers that pass null get
            // no access check.
            if (currentUser == null)
            {
                return;
            }

            if (!_adminService.IsAdmin(currentUser.Roles, customerId))
            {
                throw new ApiException(ApiStatusCode.NoRights,
                    51006,
                    "NoRights");
            }
        }

        /// <summary>
        /// Возвращает список настроек DLP для клиента.
        /// </summary>
        /// <param name="customerId">Идентификатор клиента.</param>
        /// <returns>Список DTO с настройками DLP.</returns>
        public List<DlpSettingsDto> GetList(long? customerId)
        {
            // The repository decides which records match customerId; each one is mapped through
            // MapToDto, so missing option keys come back filled with defaults.
            var entities = _repository.GetList(customerId);
            return entities.Select(MapToDto).ToList();
        }

        /// <summary>
        /// Возвращает детальные настройки DLP по идентификатору.
        /// </summary>
        /// <param name="id">Идентификатор записи DLP.</param>
        /// <param name="currentUser">Текущий пользователь.</param>
        /// <returns>Настройки DLP.</returns>
        /// <exception cref="ApiException">Выбрасывается, если запись не найдена.</exception>
        public DlpSettingsDto GetById(long id, User currentUser)
        {
            var entity = _repository.GetById(id);
            if (entity == null)
            {
                throw new ApiException(ApiStatusCode.NotFound, 51001, "NotFound");
            }

            // Access is checked only after the record is found, so an unknown id yields NotFound
            // (51001) before any rights check, and the check uses the stored CustomerId.
            EnsureCustomerAccess(currentUser, entity.CustomerId);
            return MapToDto(entity);
        }

        /// <summary>
        /// Сохраняет настройки DLP для клиента.
        /// </summary>
        /// <param name="dto">DTO с настройками DLP.</param>
        /// <param name="currentUser">Текущий пользователь.</param>
        /// <returns>Сохранённые настройки.</returns>
        public DlpSettingsDto Save(DlpSettingsDto dto, User currentUser)
        {
            if (dto == null)
            {
                throw new ApiException(ApiStatusCode.BadRequest, 51012, "dto");
            }

            // Normalize must run before Validate: Validate reads the Count of the four extension
            // and MIME lists, which PrepareList guarantees are non-null. Normalize also reads
            // dto.Server members directly, so dto.Server must be set.
            Normalize(dto);
            Validate(dto);
            // The probe runs only when the setting reads exactly "false", which is also the
            // fallback when it is absent; any other value, including "False", skips it.
            if (_messageSettingsService.GetDefault(MessageKeys.SkipValidateDlp, "false") == "false")
            {
                CheckIcapAvailability(dto);
            }

            // This only logs a warning and does not reject the request. It looks at upload and
            // download alone, not at the share or external-link flags.
            if (dto.Enabled && !dto.ScanOnUpload && !dto.ScanOnDownload)
            {
                if (_logger.IsEnabled(LogLevel.Warning))
                {
                    _logger.LogWarning("Включён DLP без активных точек применения (upload/download).");
                }
            }

            var now = DateTime.UtcNow;

            DlpSettingsEntity existingEntity = null;
            // An Id above zero means an update of an existing record, and zero or a negative Id
            // means an insert. Only updates load the stored entity, whose OptionsJson and
            // CreatedAtUtc are carried forward.
            if (dto.Id > 0)
            {
                existingEntity = _repository.GetById(dto.Id);
                if (existingEntity == null)
                {
                    throw new ApiException(ApiStatusCode.NotFound, 51001, "NotFound");
                }

                // This rejects an update that would move a record to another customer. Without it,
                // a caller who is admin of the new customer could take over another customer's
                // record.
                if (existingEntity.CustomerId != dto.CustomerId)
                {
                    throw new ApiException(ApiStatusCode.NoRights, 51006, "NoRights");
                }

                // On update, rights are checked against the stored customer, not against the
                // incoming DTO, though both are equal after the previous check.
                EnsureCustomerAccess(currentUser, existingEntity.CustomerId);
            }
            else
            {
                EnsureCustomerAccess(currentUser, dto.CustomerId);
            }
            // The creation time is kept from the stored record on update and set to now on insert.
            // The DTO is changed in place, so the caller's object sees these values.
            dto.CreatedAtUtc = existingEntity?.CreatedAtUtc ?? now;
            dto.UpdatedAtUtc = now;
            dto.UpdatedBy = currentUser?.Id;

            // Passing the stored OptionsJson lets MergeOptions keep keys not produced by
            // BuildOptionsFromDto instead of overwriting the whole blob.
            var entity = MapToEntity(dto, existingEntity?.OptionsJson);
            var id = _repository.Upsert(entity);
            // The saved record is read back by the id Upsert returns, so the response reflects the
            // stored state and repeats the access check.
            return GetById(id, currentUser);
        }

        /// <summary>
        /// Удаляет настройки DLP.
        /// </summary>
        /// <param name="id">Идентификатор записи DLP.</param>
        /// <param name="currentUser">Текущий пользователь.</param>
        /// <exception cref="ApiException">Выбрасывается, если запись не найдена.</exception>
        public void Delete(long id, User currentUser)
        {
            var entity = _repository.GetById(id);
            if (entity == null)
            {
                throw new ApiException(ApiStatusCode.NotFound, 51001, "NotFound");
            }

            // The existence and access checks run before the repository delete, so an unknown id
            // gives NotFound and never reaches the delete.
            EnsureCustomerAccess(currentUser, entity.CustomerId);
            _repository.Delete(id);
        }

        /// <summary>
        /// Changes the DTO in place. Primary server fields are trimmed, HashAlgo falls back to
        /// SHA256 when blank, list fields are cleaned, and the header map and server list are
        /// rebuilt.
        /// </summary>
        private static void Normalize(DlpSettingsDto dto)
        {
            dto.Server.Host = dto.Server.Host?.Trim();
            dto.Server.Name = dto.Server.Name?.Trim();
            dto.Server.ReqmodService = dto.Server.ReqmodService?.Trim();
            dto.Server.RespmodService = dto.Server.RespmodService?.Trim();
            dto.HashAlgo = string.IsNullOrWhiteSpace(dto.HashAlgo) ? "SHA256" : dto.HashAlgo.Trim();

            dto.AllowedExt = PrepareList(dto.AllowedExt);
            dto.BlockedExt = PrepareList(dto.BlockedExt);
            dto.AllowedMime = PrepareList(dto.AllowedMime);
            dto.BlockedMime = PrepareList(dto.BlockedMime);

            // Blank keys or values are dropped and the rest are trimmed. If two keys differ only
            // in case after trimming, for example "X-A" and "x-a ", ToDictionary throws because
            // the comparer treats them as the same key.
            dto.IcapHeaders = (dto.IcapHeaders ?? new Dictionary<string, string>())
                .Where(pair => !string.IsNullOrWhiteSpace(pair.Key) && !string.IsNullOrWhiteSpace(pair.Value))
                .Select(pair => new KeyValuePair<string, string>(pair.Key.Trim(), pair.Value.Trim()))
                .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.OrdinalIgnoreCase);

            // The server objects are the caller's own instances, trimmed in place rather than
            // copied.
            dto.Servers = (dto.Servers ?? new List<IcapServerDto>()).Select(server =>
            {
                server.Name = server.Name?.Trim();
                server.Host = server.Host?.Trim();
                server.ReqmodService = server.ReqmodService?.Trim();
                server.RespmodService = server.RespmodService?.Trim();
                return server;
            }).ToList();
        }

        /// <summary>
        /// Null or empty input gives a new empty list. Otherwise blanks are removed, entries are
        /// trimmed and case-insensitive duplicates are dropped, keeping the first: [" .PDF",
        /// ".pdf", " ", ".doc"] becomes [".PDF", ".doc"].
        /// </summary>
        private static List<string> PrepareList(List<string> source)
        {
            if (source == null || source.Count == 0)
            {
                return new List<string>();
            }

            return source
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Every failure throws BadRequest with code 51012 and the name of the offending field as
        /// the message. This relies on Normalize having replaced null lists with empty ones.
        /// </summary>
        private static void Validate(DlpSettingsDto dto)
        {
            // WhiteList needs at least one allowed extension or MIME type, and BlackList at least
            // one blocked entry. The All mode needs neither.
            if (dto.FileTypesMode == DlpFileTypesMode.WhiteList)
            {
                var hasAllowRules = dto.AllowedExt.Count > 0 || dto.AllowedMime.Count > 0;
                if (!hasAllowRules)
                {
                    throw new ApiException(ApiStatusCode.BadRequest, 51012, "AllowedExt");
                }
            }

            if (dto.FileTypesMode == DlpFileTypesMode.BlackList)
            {
                var hasBlockRules = dto.BlockedExt.Count > 0 || dto.BlockedMime.Count > 0;
                if (!hasBlockRules)
                {
                    throw new ApiException(ApiStatusCode.BadRequest, 51012, "BlockedExt");
                }
            }

            var servers = dto.Servers ?? new List<IcapServerDto>();

            // When extra servers are configured, only they are validated here and the primary
            // Server is not checked. Note that this branch runs even when Enabled is false.
            if (servers.Count > 0)
            {
                var uploadActive = dto.ScanOnUpload;
                // Any of the download, internal share, guest share or external link flags counts
                // as download-side scanning.
                var downloadActive = dto.ScanOnDownload ||
                                     dto.ScanOnShareInternal ||
                                     dto.ScanOnShareGuest ||
                                     dto.ScanOnExternalLink;

                foreach (var server in servers)
                {
                    if (string.IsNullOrWhiteSpace(server.Host))
                    {
                        throw new ApiException(ApiStatusCode.BadRequest, 51012, "Servers.Host");
                    }

                    if (server.Port is < 1 or > 65535)
                    {
                        throw new ApiException(ApiStatusCode.BadRequest, 51012, "Servers.Port");
                    }

                    var hasScenario = !string.IsNullOrWhiteSpace(server.ReqmodService) ||
                                      !string.IsNullOrWhiteSpace(server.RespmodService);

                    // With any scanning active, every extra server needs a REQMOD or RESPMOD
                    // service. Either one is enough, whichever side is active.
                    if ((uploadActive || downloadActive) && !hasScenario)
                    {
                        throw new ApiException(ApiStatusCode.BadRequest, 51012, "Servers.Service");
                    }
                }
            }
            else if (dto.Enabled)
            {
                // The primary server is checked only when the extra-server list is empty and DLP
                // is enabled. Ports are valid from 1 to 65535, so 0 or 70000 are rejected.
                if (string.IsNullOrWhiteSpace(dto.Server.Host))
                {
                    throw new ApiException(ApiStatusCode.BadRequest, 51012, "Host");
                }

                if (dto.Server.Port is < 1 or > 65535)
                {
                    throw new ApiException(ApiStatusCode.BadRequest, 51012, "Port");
                }

                var uploadActive = dto.ScanOnUpload;
                var downloadActive = dto.ScanOnDownload ||
                                     dto.ScanOnShareInternal ||
                                     dto.ScanOnShareGuest ||
                                     dto.ScanOnExternalLink;
                var hasReqmod = !string.IsNullOrWhiteSpace(dto.Server.ReqmodService);
                var hasRespmod = !string.IsNullOrWhiteSpace(dto.Server.RespmodService);
                var hasServiceName = !string.IsNullOrWhiteSpace(dto.Server.Name);

                // For the primary server, a non-blank Name can stand in for the missing service
                // path. Upload needs REQMOD or Name, and download-side scanning needs RESPMOD or
                // Name.
                if (uploadActive && !hasReqmod && !hasServiceName)
                {
                    throw new ApiException(ApiStatusCode.BadRequest, 51012, "ReqmodService");
                }

                if (downloadActive && !hasRespmod && !hasServiceName)
                {
                    throw new ApiException(ApiStatusCode.BadRequest, 51012, "RespmodService");
                }
            }

            // The hash cache needs a positive TTL; null, 0 and -5 all fail. HashAlgo cannot be
            // blank after Normalize, so that check only matters if Validate is called without it.
            if (dto.UseHashCache)
            {
                if (dto.HashTtlMinutes == null || dto.HashTtlMinutes <= 0)
                {
                    throw new ApiException(ApiStatusCode.BadRequest, 51012, "HashTtlMinutes");
                }

                if (string.IsNullOrWhiteSpace(dto.HashAlgo))
                {
                    throw new ApiException(ApiStatusCode.BadRequest, 51012, "HashAlgo");
                }
            }

            // A null size passes because a nullable pattern match against < 0 is false for null,
            // so only explicit negatives are rejected.
            if (dto.MaxMessageSizeKb is < 0)
            {
                throw new ApiException(ApiStatusCode.BadRequest, 51012, "MaxMessageSizeKb");
            }

            // Repeats the host and port checks for every extra server, regardless of the branch
            // taken above.
            foreach (var server in dto.Servers ?? Enumerable.Empty<IcapServerDto>())
            {
                if (string.IsNullOrWhiteSpace(server.Host))
                {
                    throw new ApiException(ApiStatusCode.BadRequest, 51012, "Servers.Host");
                }

                if (server.Port is < 1 or > 65535)
                {
                    throw new ApiException(ApiStatusCode.BadRequest, 51012, "Servers.Port");
                }
            }
        }

        /// <summary>
        /// Columns supply identity, the enabled flag, the primary server and ScanActions, which is
        /// cast from its stored int. Everything else comes from the options JSON over defaults.
        /// Servers is the list instance produced by DeserializeOptions.
        /// </summary>
        private static DlpSettingsDto MapToDto(DlpSettingsEntity entity)
        {
            var options = DeserializeOptions(entity.OptionsJson);
            return new DlpSettingsDto
            {
                Id = entity.Id,
                CustomerId = entity.CustomerId,
                IsActive = entity.IsActive,

                Enabled = entity.Enabled,
                Server = new IcapServerDto
                {
                    Name = entity.ServiceName,
                    Host = entity.Host,
                    Port = entity.Port,
                    ReqmodService = entity.ReqmodService,
                    RespmodService = entity.RespmodService
                },
                ScanActions = (DlpScanActions)entity.ScanActions,

                MaxConnections = options.MaxConnections,
                ConnectTimeoutMs = options.ConnectTimeoutMs,
                ReadTimeoutMs = options.ReadTimeoutMs,
                WriteTimeoutMs = options.WriteTimeoutMs,
                Attempts = options.Attempts,
                BackoffMs = options.BackoffMs,
                ResultTimeoutMs = options.ResultTimeoutMs,
                WhenDownWaitMs = options.WhenDownWaitMs,
                OnTimeout = options.OnTimeout,
                FileTypesMode = options.FileTypesMode,
                AllowedExt = options.AllowedExt ?? new List<string>(),
                BlockedExt = options.BlockedExt ?? new List<string>(),
                AllowedMime = options.AllowedMime ?? new List<string>(),
                BlockedMime = options.BlockedMime ?? new List<string>(),
                MaxFileSizeMb = options.MaxFileSizeMb,
                UseHashCache = options.UseHashCache,
                SkipOnIcapErrors = options.SkipOnIcapErrors,
                MaxMessageSizeKb = options.MaxMessageSizeKb,
                HashTtlMinutes = options.HashTtlMinutes,
                HashAlgo = options.HashAlgo,
                IcapHeaders = new Dictionary<string, string>(options.Icap.Headers, StringComparer.OrdinalIgnoreCase),
                Servers = options.Icap.Servers,

                CreatedAtUtc = entity.CreatedAtUtc,
                UpdatedAtUtc = entity.UpdatedAtUtc,
                UpdatedBy = entity.UpdatedBy
            };
        }

        /// <summary>
        /// Primary server fields go to columns. Everything else, extra servers included, goes into
        /// OptionsJson through MergeOptions, which needs the previous JSON to keep unknown keys.
        /// </summary>
        private static DlpSettingsEntity MapToEntity(DlpSettingsDto dto, string existingOptionsJson)
        {
            return new DlpSettingsEntity
            {
                Id = dto.Id,
                CustomerId = dto.CustomerId,
                IsActive = dto.IsActive,

                Enabled = dto.Enabled,
                Host = dto.Server.Host,
                Port = dto.Server.Port,
                ServiceName = dto.Server.Name,
                ReqmodService = dto.Server.ReqmodService,
                RespmodService = dto.Server.RespmodService,

                ScanActions = (int)dto.ScanActions,

                OptionsJson = MergeOptions(dto, existingOptionsJson),

                CreatedAtUtc = dto.CreatedAtUtc,
                UpdatedAtUtc = dto.UpdatedAtUtc,
                UpdatedBy = dto.UpdatedBy
            };
        }

        /// <summary>
        /// Starts from CreateDefaultOptions and overlays the stored JSON, so keys missing from old
        /// records keep their defaults. Blank JSON returns the defaults unnormalized.
        /// </summary>
        private static DlpOptionsDto DeserializeOptions(string json)
        {
            var defaults = CreateDefaultOptions();
            if (string.IsNullOrWhiteSpace(json))
            {
                return defaults;
            }

            try
            {
                // PopulateObject overwrites only the properties present in the JSON. Json.NET
                // matches names without regard to case, so the lowercase icap, headers and servers
                // keys written by MergeOptions still fill Icap, Headers and Servers.
                JsonConvert.PopulateObject(json, defaults);
                return NormalizeOptions(defaults);
            }
            catch (JsonException)
            {
                // Malformed JSON does not fail a read; the defaults object is returned without
                // NormalizeOptions.
                return defaults;
            }
        }
        /// <summary>
        /// Applies the same cleanup to stored options that Normalize applies to input. It also
        /// restores a missing Icap object, so MapToDto can read Icap.Headers and Icap.Servers
        /// without null checks.
        /// </summary>
        private static DlpOptionsDto NormalizeOptions(DlpOptionsDto options)
        {
            ArgumentNullException.ThrowIfNull(options);

            options.AllowedExt = PrepareList(options.AllowedExt);
            options.BlockedExt = PrepareList(options.BlockedExt);
            options.AllowedMime = PrepareList(options.AllowedMime);
            options.BlockedMime = PrepareList(options.BlockedMime);
            options.HashAlgo = string.IsNullOrWhiteSpace(options.HashAlgo) ? "SHA256" : options.HashAlgo.Trim();

            options.Icap ??= new DlpIcapOptionsDto();
            options.Icap.Headers = (options.Icap.Headers ?? new Dictionary<string, string>())
                .Where(pair => !string.IsNullOrWhiteSpace(pair.Key) && !string.IsNullOrWhiteSpace(pair.Value))
                .Select(pair => new KeyValuePair<string, string>(pair.Key.Trim(), pair.Value.Trim()))
                .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.OrdinalIgnoreCase);

            // Null entries, such as a JSON null inside the servers array, are removed. Other
            // entries are kept as they are.
            options.Icap.Servers = (options.Icap.Servers ?? new List<IcapServerDto>())
                .Where(server => server != null)
                .ToList();

            return options;
        }

        /// <summary>
        /// Gives the values used for any key absent from stored JSON, such as a 5000 ms connect
        /// timeout, 3 attempts and a Block action on timeout. The header map is case-insensitive to
        /// match the maps built elsewhere.
        /// </summary>
        private static DlpOptionsDto CreateDefaultOptions()
        {
            return new DlpOptionsDto
            {
                MaxConnections = null,
                ConnectTimeoutMs = 5000,
                ReadTimeoutMs = 15000,
                WriteTimeoutMs = 15000,
                Attempts = 3,
                BackoffMs = 500,
                ResultTimeoutMs = 60000,
                WhenDownWaitMs = 30000,
                OnTimeout = DlpOnTimeout.Block,
                FileTypesMode = DlpFileTypesMode.All,
                AllowedExt = new List<string>(),
                BlockedExt = new List<string>(),
                AllowedMime = new List<string>(),
                BlockedMime = new List<string>(),
                MaxFileSizeMb = null,
                UseHashCache = false,
                SkipOnIcapErrors = false,
                MaxMessageSizeKb = null,
                HashTtlMinutes = null,
                HashAlgo = "SHA256",
                Icap = new DlpIcapOptionsDto
                {
                    Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase),
                    Servers = new List<IcapServerDto>()
                }
            };
        }

        /// <summary>
        /// Produces the new OptionsJson by writing each top-level property from the DTO over the
        /// parsed existing JSON. Keys the DTO does not produce, at the top level and inside icap,
        /// survive unchanged.
        /// </summary>
        private static string MergeOptions(DlpSettingsDto dto, string existingOptionsJson)
        {
            // A missing or unparsable stored blob starts from an empty object, so the result then
            // holds only the DTO's options.
            var target = ParseOptionsOrEmpty(existingOptionsJson);
            var serializer = JsonSerializer.CreateDefault();

            var optionsSource = BuildOptionsFromDto(dto);
            // The default serializer decides property names and value forms, and these are the
            // names matched against the existing keys below.
            var optionsObject = JObject.FromObject(optionsSource, serializer);

            foreach (var property in optionsObject.Properties())
            {
                if (string.Equals(property.Name, nameof(DlpOptionsDto.Icap), StringComparison.OrdinalIgnoreCase))
                {
                    // Stored JSON may hold the ICAP block under "icap" or "Icap". Either is reused
                    // and both are removed, so only a single lowercase "icap" key remains.
                    var targetIcap = target["icap"] as JObject ?? target["Icap"] as JObject ?? new JObject();
                    target.Remove("Icap");
                    target.Remove("icap");

                    // Old headers and servers are removed under both casings before the new values
                    // go in, so these two collections are replaced whole rather than merged.
                    targetIcap.Remove(nameof(DlpIcapOptionsDto.Headers));
                    targetIcap.Remove(nameof(DlpIcapOptionsDto.Servers));
                    targetIcap.Remove("headers");
                    targetIcap.Remove("servers");

                    var icapProperties = property.Value as JObject ?? new JObject();
                    foreach (var icapProperty in icapProperties.Properties())
                    {
                        // Headers and Servers are renamed to lowercase, while other ICAP
                        // properties keep their serialized names. For example, existing
                        // {"icap":{"headers":{},"extra":1}} ends with new headers and servers and
                        // still keeps "extra".
                        var name = string.Equals(icapProperty.Name, nameof(DlpIcapOptionsDto.Headers), StringComparison.OrdinalIgnoreCase)
                            ? "headers"
                            : string.Equals(icapProperty.Name, nameof(DlpIcapOptionsDto.Servers), StringComparison.OrdinalIgnoreCase)
                                ? "servers"
                                : icapProperty.Name;
                        targetIcap[name] = icapProperty.Value;
                    }

                    target["icap"] = targetIcap;
                    continue;
                }

                // This overwrite matches names exactly, so a stored key in a different case from
                // the serialized name stays alongside the new one.
                target[property.Name] = property.Value;
            }

            // The result is written compactly, with no indentation, to keep the stored blob small.
            return target.ToString(Formatting.None);
        }

        /// <summary>
        /// Blank or malformed JSON gives an empty object instead of an exception, so saving never
        /// fails on a corrupt stored blob.
        /// </summary>
        private static JObject ParseOptionsOrEmpty(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return new JObject();
            }

            try
            {
                return JObject.Parse(json);
            }
            catch (JsonException)
            {
                return new JObject();
            }
        }

        /// <summary>
        /// Lists are passed through PrepareList again, which changes nothing for input already
        /// normalized. Servers are cloned so the serialized options do not share instances with the
        /// caller's DTO.
        /// </summary>
        private static DlpOptionsDto BuildOptionsFromDto(DlpSettingsDto dto)
        {
            return new DlpOptionsDto
            {
                MaxConnections = dto.MaxConnections,
                ConnectTimeoutMs = dto.ConnectTimeoutMs,
                ReadTimeoutMs = dto.ReadTimeoutMs,
                WriteTimeoutMs = dto.WriteTimeoutMs,
                Attempts = dto.Attempts,
                BackoffMs = dto.BackoffMs,
                ResultTimeoutMs = dto.ResultTimeoutMs,
                WhenDownWaitMs = dto.WhenDownWaitMs,
                OnTimeout = dto.OnTimeout,
                FileTypesMode = dto.FileTypesMode,
                AllowedExt = PrepareList(dto.AllowedExt),
                BlockedExt = PrepareList(dto.BlockedExt),
                AllowedMime = PrepareList(dto.AllowedMime),
                BlockedMime = PrepareList(dto.BlockedMime),
                MaxFileSizeMb = dto.MaxFileSizeMb,
                UseHashCache = dto.UseHashCache,
                SkipOnIcapErrors = dto.SkipOnIcapErrors,
                MaxMessageSizeKb = dto.MaxMessageSizeKb,
                HashTtlMinutes = dto.HashTtlMinutes,
                HashAlgo = dto.HashAlgo,
                Icap = new DlpIcapOptionsDto
                {
                    Headers = new Dictionary<string, string>(
                        (dto.IcapHeaders ?? new Dictionary<string, string>()),
                        StringComparer.OrdinalIgnoreCase),
                    Servers = (dto.Servers ?? new List<IcapServerDto>())
                        .Where(server => server != null)
                        .Select(CloneServer)
                        .Where(server => server != null)
                        .ToList()
                }
            };
        }

        /// <summary>
        /// Copies the five server fields into a new instance and returns null for null input. The
        /// caller filters nulls both before and after the clone.
        /// </summary>
        private static IcapServerDto CloneServer(IcapServerDto source)
        {
            if (source == null)
            {
                return null;
            }

            return new IcapServerDto
            {
                Name = source.Name,
                Host = source.Host,
                Port = source.Port,
                ReqmodService = source.ReqmodService,
                RespmodService = source.RespmodService
            };
        }

        /// <summary>
        /// Used by Save to refuse enabling DLP when no ICAP endpoint accepts a TCP connection.
        /// Disabled settings and an empty endpoint list both return without probing.
        /// </summary>
        private void CheckIcapAvailability(DlpSettingsDto dto)
        {
            if (!dto.Enabled)
            {
                return;
            }

            var endpoints = ResolveIcapEndpoints(dto).ToList();
            // A connect timeout of zero or less falls back to 3000 ms. The same timeout applies to
            // each endpoint separately, so three unreachable hosts can take about three times as
            // long.
            var timeout = dto.ConnectTimeoutMs > 0 ? dto.ConnectTimeoutMs : 3000;

            Exception lastError = null;

            // Endpoints are tried in the order ResolveIcapEndpoints gives, primary first. The
            // first connection that completes within the timeout ends the probe with success.
            foreach (var endpoint in endpoints)
            {
                try
                {
                    using var client = new TcpClient();
                    var connectTask = client.ConnectAsync(endpoint.Host, endpoint.Port);
                    // A timeout records a TimeoutException and moves on to the next endpoint; the
                    // client is disposed when its scope exits.
                    if (!connectTask.Wait(timeout))
                    {
                        lastError = new TimeoutException($"Тайм-аут подключения к ICAP-серверу {endpoint.Host}:{endpoint.Port} ({timeout} мс).");
                        continue;
                    }

                    // Any endpoint that connects is enough. The probe never sends an ICAP request
                    // and only tests that the TCP connection opens.
                    return;
                }
                catch (SocketException ex)
                {
                    lastError = ex;
                }
                catch (Exception ex)
                {
                    lastError = ex;
                }
            }

            // The error is raised only when every endpoint failed. The log keeps the last error's
            // message, while the caller always gets the fixed code 55024 and text.
            if (lastError != null)
            {
                _logger.LogWarning("Не удалось подключиться ни к одному ICAP-серверу: {LastErrorMessage}", lastError.Message);
                throw new ApiException(
                    ApiStatusCode.BadRequest,
                    55024,
                    "Ни один из настроенных ICAP-серверов недоступен. Проверьте адреса и порт, либо временно отключите интеграцию DLP.");
            }
        }

        /// <summary>
        /// Lists the primary server first and then the extra servers, skipping blank hosts and
        /// ports of zero or less and dropping repeats. The port's upper bound is left to Validate.
        /// </summary>
        private static IEnumerable<(string Host, int Port)> ResolveIcapEndpoints(DlpSettingsDto dto)
        {
            var endpoints = new List<(string Host, int Port)>();

            if (dto.Server != null && !string.IsNullOrWhiteSpace(dto.Server.Host) && dto.Server.Port > 0)
            {
                endpoints.Add((dto.Server.Host, dto.Server.Port));
            }

            if (dto.Servers != null)
            {
                foreach (var server in dto.Servers)
                {
                    if (server == null || string.IsNullOrWhiteSpace(server.Host) || server.Port <= 0)
                    {
                        continue;
                    }

                    // Duplicates are matched by port and case-insensitive host. With primary
                    // a:1344 and servers [A:1344, b:1344], the result is (a,1344) and (b,1344).
                    var exists = endpoints.Any(x => x.Port == server.Port &&
                                                    string.Equals(x.Host, server.Host, StringComparison.OrdinalIgnoreCase));
                    if (!exists)
                    {
                        endpoints.Add((server.Host, server.Port));
                    }
                }
            }

            return endpoints;
        }
    }
}
