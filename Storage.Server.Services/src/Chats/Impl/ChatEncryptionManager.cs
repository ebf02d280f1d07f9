/*
 * Validates chat key requests and delegates storage to IChatEncryptionRepository, its only state.
 * Public keys are stored per jid and get a uuid, which session key records then reference through
 * PublicKeyUuid. New uuids are Guid strings made here, and sym key lookups turn a missing record
 * into EntityNotFoundException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Storage.Server.Common.Exceptions;
using Storage.Server.Common.Validation;
using Storage.Server.Contracts.Chat;
using Storage.Server.Contracts.Chat.Repositories;
using Storage.Server.Contracts.Chat.V2.Encryption;

#nullable enable
namespace Storage.Server.Services.Chats.Impl;

public class ChatEncryptionManager : IChatEncryptionManager {
    private readonly IChatEncryptionRepository _chatEncryptionRepository;

    public ChatEncryptionManager(IChatEncryptionRepository chatEncryptionRepository) {
        _chatEncryptionRepository = chatEncryptionRepository;
    }
    
    /// <summary>
    /// A missing record throws EntityNotFoundException, so despite the nullable return type this
    /// never returns null.
    /// </summary>
    public SessionKeyItem? GetSymKey(SessionKeyRequest request) {
        ArgumentValidation.ThrowIfNull(request, nameof(request));
        ArgumentValidation.ThrowIfNullOrWhiteSpace(request.PublicKeyUuid, nameof(request.PublicKeyUuid));
        ArgumentValidation.ThrowIfNullOrWhiteSpace(request.SymKeyUuid, nameof(request.SymKeyUuid));

        SessionKeyItem? key = _chatEncryptionRepository.GetSymKey(request.SymKeyUuid, request.PublicKeyUuid);

        if (key == null) {
            throw new EntityNotFoundException(nameof(SessionKeyItem));
        }

        return key;
    }

    /// <summary>
    /// Keyed by Jid and PublicKeyUuid rather than a sym key uuid, which is not checked here;
    /// missing records throw likewise.
    /// </summary>
    public SessionKeyItem? GetActiveSymKey(SessionKeyRequest request) {
        ArgumentValidation.ThrowIfNull(request, nameof(request));
        ArgumentValidation.ThrowIfNullOrWhiteSpace(request.PublicKeyUuid, nameof(request.PublicKeyUuid));
        ArgumentValidation.ThrowIfNullOrWhiteSpace(request.Jid, nameof(request.Jid));

        SessionKeyItem? key = _chatEncryptionRepository.GetActiveSymKey(request.Jid, request.PublicKeyUuid);

        if (key == null) {
            throw new EntityNotFoundException(nameof(SessionKeyItem));
        }

        return key;
    }

    public UuidEntity RegisterSymKeys(List<SymKeyEntity> items) {
        ArgumentValidation.ThrowIfNull(items, nameof(SymKeyEntity));

        // Finds the first item with a null or empty Jid, SymKeyValue or PublicKeyUuid;
        // whitespace-only values pass this test. An empty list goes straight to the repository.
        SymKeyEntity? notValidItem = items.Find(x => string.IsNullOrEmpty(x.Jid) |
                                                     string.IsNullOrEmpty(x.SymKeyValue) |
                                                     string.IsNullOrEmpty(x.PublicKeyUuid));

        if (notValidItem == null) {
            return _chatEncryptionRepository.RegisterSymKeys(items);
        }

        // Only that first bad item is checked, in the order Jid, PublicKeyUuid, SymKeyValue: with
        // Jid "a" and an empty PublicKeyUuid, the second check meets the empty value.
        ArgumentValidation.ThrowIfNullOrWhiteSpace(notValidItem.Jid, nameof(notValidItem.Jid));
        ArgumentValidation.ThrowIfNullOrWhiteSpace(notValidItem.PublicKeyUuid, nameof(notValidItem.PublicKeyUuid));
        ArgumentValidation.ThrowIfNullOrWhiteSpace(notValidItem.SymKeyValue, nameof(notValidItem.SymKeyValue));

        return _chatEncryptionRepository.RegisterSymKeys(items);
    }

    public Dictionary<string, List<PublicKeyEntity>> GetPublicKeys(string[] jids) {
        // Only the first jid is checked. An empty array hands null to the check, and a null array
        // makes FirstOrDefault throw ArgumentNullException.
        ArgumentValidation.ThrowIfNullOrWhiteSpace(jids.FirstOrDefault(), nameof(jids));

        return _chatEncryptionRepository.GetPublicKeys(jids);
    }

    public SessionKeyItem RegisterSymKey(SessionKeyItem item) {
        ArgumentValidation.ThrowIfNull(item, nameof(SessionKeyItem));
        ArgumentValidation.ThrowIfNullOrWhiteSpace(item.Jid, nameof(item.Jid));
        ArgumentValidation.ThrowIfNullOrWhiteSpace(item.PublicKeyUuid, nameof(item.PublicKeyUuid));
        ArgumentValidation.ThrowIfNullOrWhiteSpace(item.SymKeyValue, nameof(item.SymKeyValue));

        // A caller-supplied SymKeyUuid is overwritten with a new Guid string on the passed item
        // itself.
        item.SymKeyUuid = Guid.NewGuid().ToString();

        return _chatEncryptionRepository.AddSymKey(item);
    }

    /// <summary>
    /// Unlike RegisterSymKey, this keeps the caller's SymKeyUuid. Because it is not on
    /// IChatEncryptionManager, it is reachable only through this class type.
    /// </summary>
    public SessionKeyItem AddSymKey(SessionKeyItem item) {
        ArgumentValidation.ThrowIfNull(item, nameof(SessionKeyItem));
        ArgumentValidation.ThrowIfNullOrWhiteSpace(item.Jid, nameof(item.Jid));
        ArgumentValidation.ThrowIfNullOrWhiteSpace(item.PublicKeyUuid, nameof(item.PublicKeyUuid));
        ArgumentValidation.ThrowIfNullOrWhiteSpace(item.SymKeyValue, nameof(item.SymKeyValue));
        ArgumentValidation.ThrowIfNullOrWhiteSpace(item.SymKeyUuid, nameof(item.SymKeyUuid));

        return _chatEncryptionRepository.AddSymKey(item);
    }

    public string AddPublicKey(PublicKeyItem item) {
        ArgumentValidation.ThrowIfNull(item, nameof(PublicKeyItem));
        ArgumentValidation.ThrowIfNullOrWhiteSpace(item.Jid, "item.Jid");
        ArgumentValidation.ThrowIfNullOrWhiteSpace(item.PublicKey, "item.PublicKey");

        // An existing uuid reported by the repository is returned without storing anything, so
        // DeviceId is required only for a new key.
        string existReleasePublicKeyUuid = _chatEncryptionRepository.GetPublicKeyUuid(item);
        if (!string.IsNullOrEmpty(existReleasePublicKeyUuid)) {
            return existReleasePublicKeyUuid;
        }

        ArgumentValidation.ThrowIfNullOrWhiteSpace(item.DeviceId, "item.DeviceId");

        // The timestamp and uuid are set on the caller's item, and that uuid is the return value.
        item.DateTime = DateTime.UtcNow;
        item.PublicKeyUuid = Guid.NewGuid().ToString();

        _chatEncryptionRepository.AddPublicKey(item);

        return item.PublicKeyUuid;
    }

    /// <summary>
    /// This and GetPublicKey pass their arguments to the repository without validation.
    /// </summary>
    public List<PublicKeyItem> GetPublicKeys(string jid) {
        return _chatEncryptionRepository.GetPublicKeys(jid);
    }

    public PublicKeyItem GetPublicKey(string jid, string publicKeyUuid) {
        return _chatEncryptionRepository.GetPublicKey(jid, publicKeyUuid);
    }
}
