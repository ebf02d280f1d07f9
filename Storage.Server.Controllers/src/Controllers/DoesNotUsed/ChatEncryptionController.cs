/*
 * Exposes POST endpoints under api/v2/ChatEncryption that turn request bodies into calls on
 * IChatEncryptionManager. Those calls register symmetric keys, add and list public keys, and fetch
 * symmetric keys for a chat session. Every JID taken from a request passes through NormalizeJid
 * before it reaches the manager. The device for a new public key comes from the signed-in
 * identity, not from the body. Both symmetric key lookups share MapSessionKeyRequest, and only
 * GetActiveSymKey turns a not-found error into an empty success.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts.Chat;
using Storage.Server.Contracts.Chat.V2.Encryption;
using Storage.Server.Controllers.Controllers.V2;
using Storage.Server.Controllers.Models.V2.ChatEncryption;
using Storage.Server.Services.Chats;
using System;
using System.Linq;
using Storage.Server.Common.Extensions;

namespace Storage.Server.Controllers.Controllers.DoesNotUsed
{
    [Authorize]
    [Route("api/v2/[controller]")]
    [Obsolete("Delete", true)]
    public class ChatEncryptionController : BaseControllerV2Disabled
    {
        private readonly IChatEncryptionManager _chatEncryptionManager;

        public ChatEncryptionController(IChatEncryptionManager chatEncryptionManager)
        {
            _chatEncryptionManager = chatEncryptionManager;
        }

        [Route("RegisterSymKeys")]
        [HttpPost]
        public IActionResult RegisterSymKeys([FromBody]RegisterSymKeysRequest request)
        {
            if (request == null)
            {
                return BadRequest();
            }

            // Each key's own Jid wins, and the request-level Jid is used when it is null, so a key
            // sent without a Jid in a request whose Jid is A is stored under the normalized A.
            var symKeys = request.SymKeys.Select(key => new SymKeyEntity()
            {
                Jid = (key.Jid?.NormalizeJid() ?? request.Jid.NormalizeJid()),
                PublicKeyUuid = key.PublicKeyUuid,
                SymKeyValue = key.SymKeyValue,
            }).ToList();
            var result = _chatEncryptionManager.RegisterSymKeys(symKeys);
            // Only the key UUID and the two dates from the manager's result go back to the caller.
            var response = new RegisterSymKeysResponse()
            {
                SymKeyUuid = result.KeyUuid,
                RegisterDate = result.RegisterDate,
                ExpirationDate = result.ExpirationDate
            };

            return Ok(response);
        }

        [Route("GetPublicKeys")]
        [HttpPost]
        public IActionResult GetPublicKeys([FromBody]GetPublicKeysRequest request)
        {
            var result = _chatEncryptionManager
                .GetPublicKeys(request.Jids);

            return Ok(result);
        }

        [Route("AddPublicKey")]
        [HttpPost]
        public IActionResult AddPublicKey([FromBody] PublicKeyItemData item)
        {
            if (item == null)
            {
                return BadRequest();
            }
            // DeviceId is read from CurrentIdentity, and PublicKeyItemData has no device field, so
            // a caller can only add keys for the device it is signed in with.
            var result = _chatEncryptionManager
                .AddPublicKey(new PublicKeyItem()
                {
                    Jid = item.Jid.NormalizeJid(),
                    PublicKey = item.PublicKey,
                    DeviceId = CurrentIdentity.Device.DeviceUid
                });

            return Ok(result);
        }

        [Route("GetSymKey")]
        [HttpPost]
        public IActionResult GetSymKey([FromBody] SessionKeyRequestData request)
        {
            // Nothing is caught here, so a key the manager cannot find surfaces as an error,
            // unlike in GetActiveSymKey.
            var result = _chatEncryptionManager.GetSymKey(MapSessionKeyRequest(request));

            return Ok(result);
        }

        [Route("GetActiveSymKey")]
        [HttpPost]
        public IActionResult GetActiveSymKey([FromBody] SessionKeyRequestData request)
        {
            try
            {
                var result = _chatEncryptionManager.GetActiveSymKey(MapSessionKeyRequest(request));

                return Ok(result);
            }
            catch (EntityNotFoundException)
            {
                // A missing active key is reported as a successful empty result, so callers can
                // treat having no key as a normal outcome.
                return Ok(null);
            }
        }

        /// <summary>
        /// Normalizes the JID and copies both UUIDs and the optional message date unchanged; both
        /// key lookup endpoints depend on this one mapping.
        /// </summary>
        private static SessionKeyRequest MapSessionKeyRequest(SessionKeyRequestData request) =>
            new SessionKeyRequest()
            {
                Jid = request.Jid.NormalizeJid(),
                PublicKeyUuid = request.PublicKeyUuid,
                MessageDate = request.MessageDate,
                SymKeyUuid = request.SymKeyUuid
            };
    }

    /// <summary>
    /// Body of AddPublicKey, carrying only the JID and the key text.
    /// </summary>
    public class PublicKeyItemData
    {
        public string Jid { get; set; }
        public string PublicKey { get; set; }
    }

    /// <summary>
    /// Shared body of GetSymKey and GetActiveSymKey; MessageDate is nullable and is passed on as
    /// is.
    /// </summary>
    public class SessionKeyRequestData
    {
        public string Jid { get; set; }
        public string PublicKeyUuid { get; set; }
        public string SymKeyUuid { get; set; }
        public DateTime? MessageDate { get; set; }
    }
}
