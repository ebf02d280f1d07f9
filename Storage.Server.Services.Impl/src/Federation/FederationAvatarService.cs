using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Storage.Server.Contracts.Chat.V2.Users;
using Storage.Server.Contracts.Messages;
using Storage.Server.Dal.Federation;
using Storage.Server.Dal.Federation.Entities;
using Storage.Server.Services.Chats;
using Storage.Server.Services.Federation;

namespace Storage.Server.Services.Impl.Federation;

/// <summary>
/// Сервис переноса аватаров между серверами федерации.
///
/// При получении события <see cref="FederationAvatarSyncMessage"/> сравниваем ключ из события с ожидаемым
/// (<see cref="FederationReplicaAvatarState.FedAvatarKey"/>) и уже установленным
/// (<see cref="FederationReplicaAvatarState.FedAvatarApplied"/>). Если ключ ожидаемый и ещё не применён —
/// загружаем аватар у ИСТОЧНИКА, сохраняем локально в слоты реплики (контакт и пользователь) и фиксируем ключ.
/// Шаг идемпотентен: повторное событие с тем же ключом не выполняет ни одного сетевого вызова.
/// </summary>
public sealed class FederationAvatarService
{
	private readonly IFederationServerRepository _serverRepository;
	private readonly IFederationApplyRepository _applyRepository;
	private readonly IFederationApiClient _apiClient;
	private readonly IAvatarUploadService _avatarUploadService;
	private readonly IConfiguration _configuration;
	private readonly ILogger<FederationAvatarService> _logger;

	public FederationAvatarService(
		IFederationServerRepository serverRepository, IFederationApplyRepository applyRepository,
		IFederationApiClient apiClient, IAvatarUploadService avatarUploadService,
		IConfiguration configuration, ILogger<FederationAvatarService> logger)
	{
		_serverRepository = serverRepository;
		_applyRepository = applyRepository;
		_apiClient = apiClient;
		_avatarUploadService = avatarUploadService;
		_configuration = configuration;
		_logger = logger;
	}

	/// <summary>
	/// Применить событие об аватаре, пришедшее от источника.
	/// При сбое загрузки фиксирует ключ в реплике как неприменённый.
	/// </summary>
	public async Task SyncAsync(FederationAvatarSyncMessage message, CancellationToken cancellationToken = default)
	{
		// A null message fails fast here, before any repository call or state change.
		ArgumentNullException.ThrowIfNull(message);

		var states = await _applyRepository
			.GetReplicaAvatarStatesAsync(message.ServerId, [message.UserUid], cancellationToken)
			.ConfigureAwait(false);

		var state = states.FirstOrDefault();
		// No replica row for this server and user means there is nothing to sync, so the event is
		// ignored.
		if (state is null)
		{
			return;
		}

		// Only the key the replica expects and has not yet applied proceeds; a stale or repeated
		// key returns with no network call and no write.
		if (
			!string.Equals(state.FedAvatarKey, message.AvatarKey, StringComparison.Ordinal) ||
			string.Equals(state.FedAvatarApplied, message.AvatarKey, StringComparison.Ordinal))
		{
			return;
		}

		try
		{
			byte[]? bytes = null;
			// A null key means the avatar was removed at the source: nothing is downloaded and the
			// slots below are only cleared.
			if (message.AvatarKey is not null)
			{
				var server = await _serverRepository.GetByIdAsync(message.ServerId, cancellationToken).ConfigureAwait(false);
				// An unknown server, this server itself, or one with no endpoint returns without
				// touching the replica state, so the key stays unapplied.
				if (server is null || server.IsSelf || string.IsNullOrEmpty(server.Endpoint))
				{
					return;
				}

				var serviceKey = await ResolveServiceKeyAsync(server, cancellationToken).ConfigureAwait(false);
				// Throwing rather than returning routes into the catch, which records the key as
				// not applied.
				if (string.IsNullOrEmpty(serviceKey))
				{
					throw new InvalidOperationException("Не задан сервис-ключ для сервера " + server.Name);
				}

				bytes = await _apiClient.GetAvatarAsync(server.Endpoint, serviceKey, message.UserUid,
						server.Uid, cancellationToken)
					.ConfigureAwait(false);

				// An empty body is treated as a failure, so the existing slots are never cleared
				// for a download that brought nothing.
				if (bytes is null || bytes.Length == 0)
				{
					throw new InvalidOperationException("Источник не отдал аватар с ключом " + message.AvatarKey);
				}
			}

			// Слоты реплики, в которых хранится аватар пользователя.
			var entities = GetEntities(state);

			// Очистка существующих слотов; если аватар удалён у источника, на этом всё.
			_avatarUploadService.DeleteAvatar(entities);

			// Existing slots were already deleted above, so a null key leaves the replica with no
			// avatar.
			if (bytes is not null)
			{
				// The stream is only needed for the synchronous upload call and is disposed when
				// this block ends.
				await using var stream = new MemoryStream(bytes);
				_avatarUploadService.UploadAvatar(new AvatarUpdateData
				{
					Entities = entities,
					FileName = "avatar",
					MimeType = "image/png",
					FileStream = stream,
					ContentLength = bytes.Length,
					OriginalFileStorageId = $"federation:{message.ServerId}:{message.AvatarKey}",
				});
			}

			// The key is recorded as applied only after the upload, so a crash before this point
			// lets a repeated event retry.
			await _applyRepository.CompleteReplicaAvatarAsync(state.Id, message.AvatarKey, success: true, cancellationToken)
				.ConfigureAwait(false);

			_logger.LogInformation("Federation: аватар пользователя {Uid} перенесён (ключ {Key})", message.UserUid,
				message.AvatarKey ?? "удалён");
		}
		catch (Exception ex)
		{
			_logger.LogWarning(ex, "Federation: не удалось перенести аватар пользователя {Uid} с сервера {ServerId}",
				message.UserUid, message.ServerId);

			// Any failure, including a missing service key or empty download, stores the key with
			// applied false.
			await _applyRepository.CompleteReplicaAvatarAsync(state.Id, message.AvatarKey, success: false, cancellationToken)
				.ConfigureAwait(false);
		}
	}

	/// <summary>
	/// Слоты реплики для файла аватара: контактный слот (если у реплики есть контакт) и слот по собственному Id реплики.
	/// </summary>
	private static List<PersistAvatarEntity> GetEntities(FederationReplicaAvatarState state)
	{
		// Capacity 2 matches the at most two slots: an optional contact slot plus the user slot.
		var entities = new List<PersistAvatarEntity>(2);
		if (state.ContactId.HasValue)
		{
			entities.Add(new PersistAvatarEntity
			{
				Id = state.ContactId.Value,
				Type = AvatarType.Contact,
			});
		}

		// The user slot is always added, so the list is never empty.
		entities.Add(new PersistAvatarEntity
		{
			Id = state.Id,
			Type = AvatarType.User,
		});

		return entities;
	}

	/// <summary>
	/// Сервис-ключ для исходящих запросов: для сервера, привязанного к клиенту, — ключ собственного сервера
	/// этого клиента; иначе — ключ собственного сервера, а если его нет — ключ из настроек.
	/// </summary>
	private async Task<string?> ResolveServiceKeyAsync(FederationServerEntity server, CancellationToken cancellationToken)
	{
		// A server linked to a customer prefers that customer's own server key; an empty key there
		// falls through to the global lookup.
		if (server.LinkedCustomerId.HasValue)
		{
			var parent = await _serverRepository.GetSelfByCustomerAsync(server.LinkedCustomerId.Value, cancellationToken)
				.ConfigureAwait(false);

			if (!string.IsNullOrEmpty(parent?.OwnServiceKey))
			{
				return parent.OwnServiceKey;
			}
		}

		var self = await _serverRepository.GetSelfAsync(cancellationToken).ConfigureAwait(false);
		// The configuration value is the last fallback and may itself be null, which the caller
		// rejects.
		return !string.IsNullOrEmpty(self?.OwnServiceKey) ? self.OwnServiceKey : _configuration["Federation:ServiceKey"];
	}

}
