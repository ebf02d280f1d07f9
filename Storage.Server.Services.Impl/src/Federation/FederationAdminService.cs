/*
 * Manages one customer's federation setup: the partner servers registered under that customer, the
 * customer's own server card that is handed to partners as an exchange file, and a forced
 * re-export of own data. Create, update and import pass endpoints through NormalizeEndpoint and
 * reduce partner keys to a thumbprint with ComputeThumbprint. FederationFeedService reuses that
 * thumbprint to recognise incoming partners, so both sides must hash the same way. Every
 * per-server operation is limited to rows whose LinkedCustomerId equals the calling customer and
 * that are not the own card. The own card is created lazily by EnsureSelfAsync, and GetExportAsync
 * fills any missing key or OAuth secret before returning them.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Storage.Server.Common;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Federation;
using Storage.Server.Dal.Federation.Entities;
using Storage.Server.Services.Federation;
using Storage.Server.Services.Impl.Auth;

namespace Storage.Server.Services.Impl.Federation;

/// <summary>
/// Администрирование федерации заказчика: чужие серверы (с ключом, которым они к нам обращаются, и срезом
/// экспорта), своя карточка (Uid, ключ и секрет OAuth, которые мы передаём партнёрам файлом обмена) и
/// перевыгрузка своих данных. Ключ партнёра хранится только отпечатком (<see cref="ComputeThumbprint"/>).
/// </summary>
public sealed class FederationAdminService : IFederationAdminService
{
	/// <summary>Путь возврата OAuth на сервере-шлюзе (FederationAuthController.Callback).</summary>
	private const string OAuthCallbackPath = "/api/federation/oauth/callback";

	/// <summary>Типы сущностей, которые передаются снимками.</summary>
	private static readonly FederationEntityType[] OwnEntityTypes =
	[
		FederationEntityType.Customer,
		FederationEntityType.Role,
		FederationEntityType.Contact,
		FederationEntityType.User
	];

	/// <summary>
	/// Holds both partner rows and own cards, told apart by IsSelf. Nearly every method reads or
	/// writes through it, and its export-scope update is the call that moves a partner's scope
	/// version.
	/// </summary>
	private readonly IFederationServerRepository _serverRepository;
	private readonly IFederationChangeLogRepository _changeLogRepository;
	private readonly IFederationSnapshotRepository _snapshotRepository;
	/// <summary>
	/// Used only by RegisterPeerOAuthClient, when an imported partner's users need an OAuth client
	/// to log in through.
	/// </summary>
	private readonly IClientsRepository _clientsRepository;
	/// <summary>
	/// Used only by GetOwnEndpoint, to read the site URL setting that becomes the own card's
	/// endpoint.
	/// </summary>
	private readonly IMessageSettingsService _messageSettingsService;
	/// <summary>
	/// Supplies the Federation:ServiceKey and Federation:OAuthClientSecret fallbacks when the own
	/// card has no key or secret of its own.
	/// </summary>
	private readonly IConfiguration _configuration;
	private readonly ILogger<FederationAdminService> _logger;

	public FederationAdminService(
		IFederationServerRepository serverRepository, IFederationChangeLogRepository changeLogRepository,
		IFederationSnapshotRepository snapshotRepository, IClientsRepository clientsRepository,
		IMessageSettingsService messageSettingsService, IConfiguration configuration,
		ILogger<FederationAdminService> logger)
	{
		_serverRepository = serverRepository;
		_changeLogRepository = changeLogRepository;
		_snapshotRepository = snapshotRepository;
		_clientsRepository = clientsRepository;
		_messageSettingsService = messageSettingsService;
		_configuration = configuration;
		_logger = logger;
	}

	/// <summary>
	/// Отпечаток ключа, которым партнёр обращается к нам (SHA-256, hex в нижнем регистре). Пустой ключ — null.
	/// </summary>
	public static string ComputeThumbprint(string serviceKey)
	{
		// Null and empty keys both give null. A server saved without a key therefore keeps a null
		// thumbprint, ToAdminDto reports HasServiceKey as false, and the feed side skips it during
		// authentication.
		if (string.IsNullOrEmpty(serviceKey))
		{
			return null;
		}

		// Hashes the UTF-8 bytes of the key. The 32-byte SHA-256 digest becomes 64 hex characters,
		// lowercased so the stored value matches what FederationFeedService recomputes from an
		// incoming key.
		return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(serviceKey))).ToLowerInvariant();
	}

	public async Task<IReadOnlyList<FederationServerAdminDto>> GetServersAsync(int customerId,
		CancellationToken cancellationToken = default)
	{
		var servers = await _serverRepository.GetByCustomerAsync(customerId, cancellationToken).ConfigureAwait(false);
		// Each row goes through ToAdminDto, which turns the stored scope JSON back into the
		// ExportAll flag and the ExportScope list.
		return servers.Select(ToAdminDto).ToList();
	}

	public async Task<IReadOnlyList<FederationUserServerDto>> GetUserServersAsync(int customerId,
		CancellationToken cancellationToken = default)
	{
		var result = new List<FederationUserServerDto>();
		// Prefers the customer's own card and falls back to GetSelfAsync when the customer has
		// none. If neither exists, the list has no own entry and holds only partners.
		var self = await _serverRepository.GetSelfByCustomerAsync(customerId, cancellationToken).ConfigureAwait(false)
		           ?? await _serverRepository.GetSelfAsync(cancellationToken).ConfigureAwait(false);
		if (self != null)
		{
			// When present, the own server is always the first entry, marked IsSelf.
			result.Add(new FederationUserServerDto { Id = self.Id, Name = self.Name, IsSelf = true });
		}

		// Отключённые серверы и серверы без адреса пользователю не предлагаются.
		var servers = await _serverRepository.GetByCustomerAsync(customerId, cancellationToken).ConfigureAwait(false);
		result.AddRange(servers
			.Where(x => x.State != FederationServerState.Disabled && !string.IsNullOrEmpty(x.Endpoint))
			.Select(x => new FederationUserServerDto { Id = x.Id, Name = x.Name, IsSelf = false }));
		return result;
	}

	public async Task<FederationServerAdminDto> CreateServerAsync(int customerId, FederationServerEditDto dto,
		CancellationToken cancellationToken = default)
	{
		// Validation runs before any write, so a blank name, a non-http(s) endpoint or an unknown
		// state leaves nothing inserted.
		ValidateEdit(dto);

		// A new partner gets a fresh Uid. Its key is kept only as a thumbprint, and a missing key
		// leaves the thumbprint null.
		var server = new FederationServerEntity
		{
			Uid = Guid.NewGuid(),
			Name = dto.Name.Trim(),
			Endpoint = NormalizeEndpoint(dto.Endpoint),
			ServiceKeyThumbprint = ComputeThumbprint(dto.ServiceKey),
			LinkedCustomerId = customerId,
			OAuthClientId = dto.OAuthClientId,
			IsSelf = false,
			State = (FederationServerState)dto.State
		};
		// The scope write needs the id returned by the insert, which is why the scope is stored in
		// a separate call after it.
		server.Id = await _serverRepository.InsertAsync(server, cancellationToken).ConfigureAwait(false);

		// ExportAll being null or true skips this step and leaves the scope unset, which means
		// export everything. Only an explicit false stores the serialized ExportScope.
		if (dto.ExportAll == false)
		{
			await _serverRepository.UpdateExportScopeAsync(server.Id,
				FederationExportScope.Serialize(dto.ExportScope), cancellationToken).ConfigureAwait(false);
		}

		// Re-reads the row so the returned DTO shows the stored scope. If the read yields nothing,
		// the in-memory entity is mapped instead.
		var saved = await _serverRepository.GetByIdAsync(server.Id, cancellationToken).ConfigureAwait(false);
		return ToAdminDto(saved ?? server);
	}

	public async Task UpdateServerAsync(long id, int customerId, FederationServerEditDto dto,
		CancellationToken cancellationToken = default)
	{
		ValidateEdit(dto);
		// Throws NotFound for the own card or another customer's server, so this method can only
		// edit this customer's partners.
		var server = await GetOwnedServerAsync(id, customerId, cancellationToken).ConfigureAwait(false);

		server.Name = dto.Name.Trim();
		server.Endpoint = NormalizeEndpoint(dto.Endpoint);
		server.OAuthClientId = dto.OAuthClientId;
		// The state cast is covered by the Enum.IsDefined check in ValidateEdit.
		server.State = (FederationServerState)dto.State;
		// Пустой ключ при редактировании — ключ не меняется.
		if (!string.IsNullOrEmpty(dto.ServiceKey))
		{
			server.ServiceKeyThumbprint = ComputeThumbprint(dto.ServiceKey);
		}

		// The main row is written first. The scope decision below compares against ExportScopeJson
		// as it was loaded by GetOwnedServerAsync.
		await _serverRepository.UpdateAsync(server, cancellationToken).ConfigureAwait(false);

		// Срез меняется только когда передан; версия среза растёт лишь при фактическом изменении.
		if (dto.ExportAll.HasValue)
		{
			// ExportAll true maps to null JSON. For example, a stored null with ExportAll true
			// compares equal and skips the write, while switching from a list to ExportAll true
			// writes null.
			var scopeJson = dto.ExportAll.Value ? null : FederationExportScope.Serialize(dto.ExportScope);
			if (!string.Equals(scopeJson, server.ExportScopeJson, StringComparison.Ordinal))
			{
				await _serverRepository.UpdateExportScopeAsync(server.Id, scopeJson, cancellationToken).ConfigureAwait(false);
			}
		}
	}

	public async Task DeleteServerAsync(long id, int customerId, CancellationToken cancellationToken = default)
	{
		// The ownership check runs before the delete, so the delete never reaches the own card or
		// another customer's server.
		var server = await GetOwnedServerAsync(id, customerId, cancellationToken).ConfigureAwait(false);
		await _serverRepository.DeleteAsync(server.Id, cancellationToken).ConfigureAwait(false);
	}

	public async Task<IReadOnlyList<FederationCustomerNodeDto>> GetExportTreeAsync(int customerId,
		CancellationToken cancellationToken = default)
	{
		var tree = await _serverRepository.GetOwnCustomerTreeAsync(customerId, cancellationToken).ConfigureAwait(false);
		// Flattens the customer tree into nodes linked by ParentId, for building the export-scope
		// picker.
		return tree.Select(x => new FederationCustomerNodeDto { Id = x.Id, ParentId = x.ParentId, Title = x.Title }).ToList();
	}

	public async Task<FederationExportScopePreviewDto> GetExportScopePreviewAsync(int customerId,
		IReadOnlyCollection<FederationExportScopeItemDto> scope, CancellationToken cancellationToken = default)
	{
		var tree = await _serverRepository.GetOwnCustomerTreeAsync(customerId, cancellationToken).ConfigureAwait(false);
		// ExpandAsync turns the scope items into concrete customer ids within this tree. A null
		// result is treated as an empty list, which leads to the all-zero preview below.
		var customerIds = await FederationExportScope.ExpandAsync(scope, tree.Select(x => x.Id).ToList(),
			_changeLogRepository, cancellationToken).ConfigureAwait(false) ?? new List<long>(0);

		var result = new FederationExportScopePreviewDto();
		// When no customers are selected, all four counts stay at their defaults and no count
		// query is run.
		if (customerIds.Count == 0)
		{
			return result;
		}

		// Runs one count query per snapshot entity type, each over the same set of customer ids.
		result.Customers = await _snapshotRepository.CountScopeAsync((short)FederationEntityType.Customer, customerIds, cancellationToken)
			.ConfigureAwait(false);
		result.Users = await _snapshotRepository.CountScopeAsync((short)FederationEntityType.User, customerIds, cancellationToken)
			.ConfigureAwait(false);
		result.Roles = await _snapshotRepository.CountScopeAsync((short)FederationEntityType.Role, customerIds, cancellationToken)
			.ConfigureAwait(false);
		result.Contacts = await _snapshotRepository.CountScopeAsync((short)FederationEntityType.Contact, customerIds, cancellationToken)
			.ConfigureAwait(false);
		return result;
	}

	public async Task<FederationSelfDto> GetSelfAsync(int customerId, CancellationToken cancellationToken = default)
	{
		// Unlike GetUserServersAsync, the fallback here is GetLegacySelfAsync, and nothing is
		// created when no card is found.
		var self = await _serverRepository.GetSelfByCustomerAsync(customerId, cancellationToken).ConfigureAwait(false)
		           ?? await _serverRepository.GetLegacySelfAsync(cancellationToken).ConfigureAwait(false);
		if (self == null)
		{
			// Карточки ещё нет: она создаётся при первом сохранении или экспорте.
			return new FederationSelfDto
			{
				HasServiceKey = !string.IsNullOrEmpty(_configuration["Federation:ServiceKey"]),
				HasOAuthClientSecret = !string.IsNullOrEmpty(_configuration["Federation:OAuthClientSecret"])
			};
		}

		// The key and secret themselves are never returned, only whether each one is set.
		return new FederationSelfDto
		{
			Uid = self.Uid,
			Name = self.Name,
			HasServiceKey = !string.IsNullOrEmpty(self.OwnServiceKey),
			HasOAuthClientSecret = !string.IsNullOrEmpty(self.OwnOAuthClientSecret),
			PollSeconds = self.PollSeconds
		};
	}

	public async Task UpdateSelfAsync(int customerId, FederationSelfEditDto dto, CancellationToken cancellationToken = default)
	{
		if (dto == null)
		{
			throw new ApiException(ApiStatusCode.FailedValidation, "EmptyParameter");
		}

		// Rejects zero and negative polling intervals before any card is loaded or created.
		if (dto.PollSeconds is <= 0)
		{
			throw new ApiException(ApiStatusCode.FailedValidation, "PollSeconds must be positive");
		}

		// Creates the card if it is missing, so saving settings is one of the two ways a card
		// comes into being; the other is export.
		var self = await EnsureSelfAsync(customerId, cancellationToken).ConfigureAwait(false);
		if (!string.IsNullOrWhiteSpace(dto.Name))
		{
			// A blank name keeps the existing one; otherwise the name is stored trimmed.
			self.Name = dto.Name.Trim();
		}

		// Пустые ключ и секрет — оставить прежние.
		if (!string.IsNullOrEmpty(dto.ServiceKey))
		{
			self.OwnServiceKey = dto.ServiceKey;
		}

		if (!string.IsNullOrEmpty(dto.OAuthClientSecret))
		{
			self.OwnOAuthClientSecret = dto.OAuthClientSecret;
		}

		// PollSeconds is copied as given, unlike the name, key and secret above, which keep their
		// old values when left blank.
		self.PollSeconds = dto.PollSeconds;
		// An upsert covers both a card that EnsureSelfAsync has just inserted and one that already
		// existed.
		await _serverRepository.UpsertSelfAsync(self, cancellationToken).ConfigureAwait(false);
	}

	public async Task<FederationExportDto> GetExportAsync(int customerId, CancellationToken cancellationToken = default)
	{
		// Export also creates the card when it is missing, so a partner always receives a stable
		// Uid.
		var self = await EnsureSelfAsync(customerId, cancellationToken).ConfigureAwait(false);

		// Партнёру нужны ключ, которым мы к нему обращаемся, и секрет нашего OAuth-клиента; если их нет ни в
		// карточке, ни в настройках, они создаются и сохраняются в карточке.
		var changed = false;
		if (string.IsNullOrEmpty(self.OwnServiceKey))
		{
			// The configured value is tried first, so a key set in configuration becomes this
			// customer's key. Only when that is empty too is a random one generated.
			self.OwnServiceKey = _configuration["Federation:ServiceKey"];
			if (string.IsNullOrEmpty(self.OwnServiceKey))
			{
				// NewSecret gives 64 lowercase hex characters built from 32 random bytes.
				self.OwnServiceKey = NewSecret();
			}

			changed = true;
		}

		if (string.IsNullOrEmpty(self.OwnOAuthClientSecret))
		{
			self.OwnOAuthClientSecret = _configuration["Federation:OAuthClientSecret"];
			if (string.IsNullOrEmpty(self.OwnOAuthClientSecret))
			{
				self.OwnOAuthClientSecret = NewSecret();
			}

			changed = true;
		}

		if (changed)
		{
			// The card is written only when something was filled in. Later exports then return the
			// same key and secret.
			await _serverRepository.UpsertSelfAsync(self, cancellationToken).ConfigureAwait(false);
		}

		// Заказчик без Uid получает его здесь: партнёр узнаёт его по этому Uid.
		await _snapshotRepository.MaterializeUidsAsync((short)FederationEntityType.Customer, new[] { (long)customerId }, cancellationToken)
			.ConfigureAwait(false);
		// Read after materialization so the customer's Uid is set. If the lookup still yields
		// null, Guid.Empty is sent.
		var customerUid = await _serverRepository.GetCustomerUidAsync(customerId, cancellationToken).ConfigureAwait(false);
		// The exchange file carries the plain key and secret, while partner rows keep only a
		// thumbprint. The endpoint comes from the site URL setting.
		return new FederationExportDto
		{
			Name = self.Name,
			Uid = self.Uid,
			Endpoint = GetOwnEndpoint(),
			ServiceKey = self.OwnServiceKey,
			OAuthClientSecret = self.OwnOAuthClientSecret,
			CustomerUid = customerUid ?? Guid.Empty
		};
	}

	public async Task<FederationServerAdminDto> ImportServerAsync(int customerId, FederationExportDto dto,
		CancellationToken cancellationToken = default)
	{
		// Uid, endpoint and key are required. The OAuth secret is optional and only controls the
		// client registration below.
		if (dto == null || dto.Uid == Guid.Empty || string.IsNullOrWhiteSpace(dto.Endpoint) || string.IsNullOrEmpty(dto.ServiceKey))
		{
			throw new ApiException(ApiStatusCode.FailedValidation, "Invalid federation export file");
		}

		var endpoint = NormalizeEndpoint(dto.Endpoint);
		// The lookup by the partner's Uid decides between insert and update, so importing the same
		// file twice updates one row instead of adding a second one.
		var existing = await _serverRepository.GetByUidAsync(dto.Uid, cancellationToken).ConfigureAwait(false);
		if (existing != null && (existing.IsSelf || existing.LinkedCustomerId != customerId))
		{
			// Свой файл обмена или сервер, уже подключённый другим заказчиком, повторно не регистрируется.
			throw new ApiException(ApiStatusCode.FailedValidation,
				existing.IsSelf ? "Own server can not be imported" : "Server is registered by another customer");
		}

		// Without a name the normalized endpoint is used, with surrounding spaces and trailing
		// slashes already removed.
		var name = string.IsNullOrWhiteSpace(dto.Name) ? endpoint : dto.Name.Trim();
		long id;
		if (existing == null)
		{
			// An imported server starts Active and uses the partner's Uid as OAuthClientId,
			// matching the client id registered below.
			id = await _serverRepository.InsertAsync(new FederationServerEntity
			{
				Uid = dto.Uid,
				Name = name,
				Endpoint = endpoint,
				ServiceKeyThumbprint = ComputeThumbprint(dto.ServiceKey),
				LinkedCustomerId = customerId,
				OAuthClientId = dto.Uid.ToString(),
				IsSelf = false,
				State = FederationServerState.Active
			}, cancellationToken).ConfigureAwait(false);
		}
		else
		{
			// An existing row keeps its state, scope and Id. Only the name, endpoint, thumbprint
			// and client id are replaced.
			existing.Name = name;
			existing.Endpoint = endpoint;
			existing.ServiceKeyThumbprint = ComputeThumbprint(dto.ServiceKey);
			existing.OAuthClientId = dto.Uid.ToString();
			await _serverRepository.UpdateAsync(existing, cancellationToken).ConfigureAwait(false);
			id = existing.Id;
		}

		// Пользователи партнёра входят через наш OAuth (client_id — Uid партнёра, секрет — из его файла обмена).
		if (!string.IsNullOrEmpty(dto.OAuthClientSecret))
		{
			// Uses the partner's Uid as client id. It throws when that id already belongs to a
			// non-federation application.
			RegisterPeerOAuthClient(dto.Uid.ToString(), dto.OAuthClientSecret, name, endpoint);
		}

		// Re-reads the row so the result shows the stored values for both the insert and the
		// update path.
		var saved = await _serverRepository.GetByIdAsync(id, cancellationToken).ConfigureAwait(false);
		return ToAdminDto(saved);
	}

	public async Task<int> ResyncOwnDataAsync(CancellationToken cancellationToken = default)
	{
		var servers = await _serverRepository.GetAllAsync(cancellationToken).ConfigureAwait(false);
		// Roots are the distinct customers linked to any server row, own cards included.
		var roots = servers.Where(x => x.LinkedCustomerId.HasValue).Select(x => x.LinkedCustomerId.Value).Distinct().ToList();

		var customerIds = new HashSet<long>();
		foreach (var root in roots)
		{
			var tree = await _serverRepository.GetOwnCustomerTreeAsync(root, cancellationToken).ConfigureAwait(false);
			// Trees of different roots can overlap; the HashSet keeps each customer id only once.
			customerIds.UnionWith(tree.Select(x => x.Id));
		}

		var rows = 0;
		if (customerIds.Count > 0)
		{
			// Every own entity type is materialized over the same sorted id list. The total adds
			// up the row counts each call reports.
			var ids = customerIds.OrderBy(x => x).ToList();
			foreach (var entityType in OwnEntityTypes)
			{
				rows += await _snapshotRepository.MaterializeUidsAsync((short)entityType, ids, cancellationToken).ConfigureAwait(false);
			}
		}

		// Новая версия среза заставляет каждого партнёра восстановиться по снимку при следующем опросе.
		foreach (var server in servers.Where(x => !x.IsSelf))
		{
			// Writes each partner's current scope back unchanged. This is done for the new scope
			// version that the write brings, not to change the scope.
			await _serverRepository.UpdateExportScopeAsync(server.Id, server.ExportScopeJson, cancellationToken).ConfigureAwait(false);
		}

		_logger.LogInformation("Federation: перевыгрузка своих данных, строк {Rows}, серверов {Servers}", rows,
			servers.Count(x => !x.IsSelf));
		// The return value counts materialized rows only, not the servers whose version was
		// raised.
		return rows;
	}

	private async Task<FederationServerEntity> GetOwnedServerAsync(long id, int customerId, CancellationToken cancellationToken)
	{
		var server = await _serverRepository.GetByIdAsync(id, cancellationToken).ConfigureAwait(false);
		// Свою карточку и серверы других заказчиков отсюда не видно.
		if (server == null || server.IsSelf || server.LinkedCustomerId != customerId)
		{
			// Missing, own and foreign servers all get the same NotFound, so the response does not
			// tell them apart.
			throw new ApiException(ApiStatusCode.NotFound, $"Federation server not found {id}");
		}

		return server;
	}

	private async Task<FederationServerEntity> EnsureSelfAsync(int customerId, CancellationToken cancellationToken)
	{
		var self = await _serverRepository.GetSelfByCustomerAsync(customerId, cancellationToken).ConfigureAwait(false);
		// An existing card is returned as it is. Only a missing card triggers the tree lookup and
		// the insert.
		if (self != null)
		{
			return self;
		}

		var tree = await _serverRepository.GetOwnCustomerTreeAsync(customerId, cancellationToken).ConfigureAwait(false);
		// The customer itself must appear in its own tree; otherwise it is reported as not found.
		var root = tree.FirstOrDefault(x => x.Id == customerId);
		if (root == null)
		{
			throw new ApiException(ApiStatusCode.NotFound, $"Customer not found {customerId}");
		}

		// A new card takes the customer's title as its name, falling back to the own endpoint. Its
		// key and secret stay empty until they are saved or exported.
		var created = new FederationServerEntity
		{
			Uid = Guid.NewGuid(),
			Name = string.IsNullOrEmpty(root.Title) ? GetOwnEndpoint() : root.Title,
			Endpoint = GetOwnEndpoint(),
			LinkedCustomerId = customerId,
			IsSelf = true,
			State = FederationServerState.Active
		};
		created.Id = await _serverRepository.InsertAsync(created, cancellationToken).ConfigureAwait(false);
		return created;
	}

	private void RegisterPeerOAuthClient(string clientId, string clientSecret, string name, string endpoint)
	{
		// Как и register-oauth-client: ClientId обычного приложения федерацией не перезаписывается.
		var existing = _clientsRepository.GetByClientId(clientId);
		// A federation client with the same id is overwritten by the upsert below, so re-importing
		// a partner replaces its secret and redirect.
		if (existing != null && existing.ClientType != AuthClientType.Federation)
		{
			throw new ApiException(ApiStatusCode.FailedValidation, "ClientId is already used by another application");
		}

		// The endpoint was normalized without a trailing slash, so joining it with the
		// leading-slash callback path gives exactly one slash.
		var redirectUri = endpoint + OAuthCallbackPath;
		// The password grant is turned off, and the partner's callback is the only allowed
		// redirect.
		_clientsRepository.UpsertByClientId(new AuthClient
		{
			Name = $"Federation: {name}",
			ClientId = clientId,
			ClientSecret = clientSecret,
			ValidRedirectUrisJson = new[] { redirectUri }.GetValidRedirectUrisJsonUrl(),
			RedirectUrl = redirectUri,
			ClientType = AuthClientType.Federation,
			AllowPasswordGrant = false
		});
	}

	private string GetOwnEndpoint()
	{
		// Reads the site URL setting with its default and normalizes it the same way as partner
		// endpoints.
		return NormalizeEndpoint(_messageSettingsService.GetDefault(MessageKeys.SiteUrl, MessageKeys.SiteUrlDefault));
	}

	private static void ValidateEdit(FederationServerEditDto dto)
	{
		if (dto == null || string.IsNullOrWhiteSpace(dto.Name))
		{
			throw new ApiException(ApiStatusCode.FailedValidation, "Name is empty");
		}

		// The endpoint is trimmed before parsing. Only absolute http and https addresses pass.
		if (!Uri.TryCreate(dto.Endpoint?.Trim(), UriKind.Absolute, out var uri)
		    || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
		{
			throw new ApiException(ApiStatusCode.FailedValidation, "Endpoint is not a http(s) address");
		}

		// State arrives as a raw number and is checked against the enum before the casts in create
		// and update.
		if (!Enum.IsDefined(typeof(FederationServerState), dto.State))
		{
			throw new ApiException(ApiStatusCode.FailedValidation, "Unknown state");
		}
	}

	private static string NormalizeEndpoint(string endpoint)
	{
		// Null becomes empty. Spaces are trimmed and every trailing slash is removed, so an
		// endpoint ending in two slashes loses both.
		return (endpoint ?? string.Empty).Trim().TrimEnd('/');
	}

	private static string NewSecret()
	{
		return Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
	}

	private static FederationServerAdminDto ToAdminDto(FederationServerEntity server)
	{
		// A null parsed scope means export everything and turns into ExportAll true with an empty
		// list.
		var scope = FederationExportScope.Parse(server.ExportScopeJson);
		return new FederationServerAdminDto
		{
			Id = server.Id,
			Uid = server.Uid,
			Name = server.Name,
			Endpoint = server.Endpoint,
			OAuthClientId = server.OAuthClientId,
			HasServiceKey = !string.IsNullOrEmpty(server.ServiceKeyThumbprint),
			ExportAll = scope == null,
			ExportScope = scope ?? new List<FederationExportScopeItemDto>(),
			State = (short)server.State,
			LinkedCustomerId = server.LinkedCustomerId
		};
	}
}
