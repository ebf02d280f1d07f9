/*
 * Converts push notification objects into Json.NET payloads for the push channels: an APNs VoIP
 * payload, a web push message, an FCM VoIP payload, and APNs silent, APNs displayable and FCM
 * silent chat payloads. Each method builds a fresh JObject from the notification's fields and
 * returns it without sending anything. The three chat payloads share the same chat fields, stamp
 * Timestamp with the current UTC time when the payload is built, and add groupJID only for a
 * non-blank GroupUid. The web payload reads the static type-name map, which is the only state the
 * methods share.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Storage.Server.Contracts.Chat.V2.Push;
using Storage.Server.Contracts.Helpers;

namespace Storage.Server.Processing.Services.PushServices.Helpers
{
    public static class PushNotificationExtensions
    {
        /// <summary>
        /// The device token is carried inside the payload under DeviceToken, and callType is the
        /// enum member's name from ToString. Unlike the FCM VoIP payload, this one has no
        /// Timestamp.
        /// </summary>
        public static JObject AsApnsVoipNotification(this VoipPushNotification notification, string deviceToken)
        {
            return new JObject
            {
                { "DeviceToken", deviceToken },
                { "participants", JArray.FromObject(notification.Participants) },
                { "roomUid", notification.RoomUid },
                { "roomTitle", notification.RoomTitle },
                { "callUid", notification.CallUid },
                { "callType", notification.Type.ToString() }
            };
        }

        /// <summary>
        /// Produces a message object holding a token, a plain title and body, and a webpush section
        /// with headers and a second notification block carrying the extra fields.
        /// </summary>
        public static JObject AsWebNotification(this PushNotification notification, string token)
        {
            // The Urgency header set to high asks the push service for prompt delivery, and
            // requireInteraction asks the browser to keep the notification shown until the user
            // acts. The type lookup throws KeyNotFoundException for a PushNotificationType missing
            // from the map.
            return new JObject
            {
                {
                    "message",
                    new JObject
                    {
                        { "token", token },
                        {
                            "notification",
                            new JObject
                            {
                                { "title", notification.Title },
                                { "body", notification.Body }
                            }
                        },
                        {
                            "webpush",
                            new JObject
                            {
                                {
                                    "headers",
                                    new JObject
                                    {
                                        { "Urgency", "high" }
                                    }
                                },
                                {
                                    "notification",
                                    new JObject
                                    {
                                        { "body", notification.Body },
                                        { "requireInteraction", true },
                                        { "badge", "/badge-icon.png" },
                                        { "type", _notificationTypeMappingDictionary[notification.PushNotificationType] },
                                        { "senderJid", notification.SenderJid },
                                        { "groupJid", notification.GroupUid }
                                    }
                                }
                            }
                        }
                    }
                }
            };
        }

        /// <summary>
        /// Puts the room title and body into an aps block with badge 1 and the default sound, and
        /// adds call data plus a Unix-time Timestamp taken at build time. Here roomTitle appears
        /// only as the aps title.
        /// </summary>
        public static JObject AsFcmVoipNotification(this VoipPushNotification notification)
        {
            return new JObject
            {
                {
                    "aps",
                    new JObject
                    {
                        { "title", notification.RoomTitle },
                        { "alert", notification.Body },
                        { "sound", "default" },
                        { "badge", 1 }
                    }
                },
                { "participants", JArray.FromObject(notification.Participants) },
                { "roomUid", notification.RoomUid },
                { "callUid", notification.CallUid },
                { "callType", notification.Type.ToString() },
                { "Timestamp", DateTime.UtcNow.ToUnixTimestamp() }
            };
        }

        public static JObject AsApnsSilentPushNotification(this PushNotification notification)
        {
            // Setting content-available to 1 with no alert, sound or badge marks an APNs
            // background update, so the device receives the chat fields without displaying
            // anything.
            var parsedNotification = new JObject
            {
                {
                    "aps",
                    new JObject
                    {
                        { "content-available", 1 }
                    }
                },
                { "ChatId", notification.ChatId },
                { "Login", notification.SenderLogin },
                { "SenderJid", notification.SenderJid },
                { "MessageId", notification.MessageId },
                { "Encrypted", notification.Encrypted },
                { "Timestamp", DateTime.UtcNow.ToUnixTimestamp() }
            };

            // A blank or whitespace GroupUid leaves out the groupJID key entirely. Any other value
            // is added under groupJID, which is spelled differently from the web payload's
            // groupJid.
            if (!string.IsNullOrWhiteSpace(notification.GroupUid))
            {
                parsedNotification.Add("groupJID", notification.GroupUid);
            }

            return parsedNotification;
        }

        public static JObject AsApnsDisplayableNotification(this PushNotification notification, bool isSandbox)
        {
            // Unlike the silent variant, aps carries an alert with title and body plus the
            // notification's own sound and badge values, so the device shows it. The chat fields
            // after aps match AsApnsSilentPushNotification.
            var parsedNotification = new JObject
            {
                {
                    "aps",
                    new JObject
                    {
                        {
                            "alert",
                            new JObject
                            {
                                { "title", notification.Title },
                                { "body", notification.Body }
                            }
                        },
                        { "sound", notification.Sound },
                        { "badge", notification.Badge }
                    }
                },
                { "ChatId", notification.ChatId },
                { "Login", notification.SenderLogin },
                { "SenderJid", notification.SenderJid },
                { "MessageId", notification.MessageId },
                { "Encrypted", notification.Encrypted },
                { "Timestamp", DateTime.UtcNow.ToUnixTimestamp() }
            };

            if (!string.IsNullOrWhiteSpace(notification.GroupUid))
            {
                parsedNotification.Add("groupJID", notification.GroupUid);
            }

            return parsedNotification;
        }

        public static JObject AsFcmSilentNotification(this PushNotification notification)
        {
            // Title and body appear twice: inside aps as title and alert, and again at top level
            // as Title and Text. The remaining fields and the groupJID rule match the APNs chat
            // payloads.
            var parsedNotification = new JObject
            {
                {
                    "aps",
                    new JObject
                    {
                        { "title", notification.Title },
                        { "alert", notification.Body },
                        { "sound", notification.Sound },
                        { "badge", notification.Badge }
                    }
                },
                { "ChatId", notification.ChatId },
                { "Title", notification.Title },
                { "Text", notification.Body },
                { "Login", notification.SenderLogin },
                { "SenderJid", notification.SenderJid },
                { "MessageId", notification.MessageId },
                { "Encrypted", notification.Encrypted },
                { "Timestamp", DateTime.UtcNow.ToUnixTimestamp() }
            };

            if (!string.IsNullOrWhiteSpace(notification.GroupUid))
            {
                parsedNotification.Add("groupJID", notification.GroupUid);
            }

            return parsedNotification;
        }

        /// <summary>
        /// Each entry maps a member to a string equal to its own name, so for listed members the
        /// result is what ToString would give. Adding a PushNotificationType member without adding
        /// it here makes AsWebNotification throw for that type. As a static field initializer, it
        /// is filled before any method of the class runs, even though it is declared last.
        /// </summary>
        private static Dictionary<PushNotificationType, string> _notificationTypeMappingDictionary = new Dictionary<PushNotificationType, string>() {
            { PushNotificationType.Unknown, "Unknown" },
            { PushNotificationType.PeerToPeerMessage, "PeerToPeerMessage" },
            { PushNotificationType.PeerToGroupMessage, "PeerToGroupMessage" },
            { PushNotificationType.Call, "Call" },
            { PushNotificationType.VideoCall, "VideoCall" },
            { PushNotificationType.GroupCall, "GroupCall" },
            { PushNotificationType.VideoGroupCall, "VideoGroupCall" },
            { PushNotificationType.SystemUserAddedUserToGroup, "SystemUserAddedUserToGroup" },
            { PushNotificationType.SystemUserRemovedUserFromGroup, "SystemUserRemovedUserFromGroup" },
            { PushNotificationType.SystemYoureBeenAddedToGroup, "SystemYoureBeenAddedToGroup" },
            { PushNotificationType.SystemYouHaveBeenDeletedFromGroup, "SystemYouHaveBeenDeletedFromGroup" },
            { PushNotificationType.SystemUserJoinedtoGroupByInviteLink, "SystemUserJoinedtoGroupByInviteLink" },
            { PushNotificationType.SystemUserAddedGroupName, "SystemUserAddedGroupName" },
            { PushNotificationType.SystemUserChangedGroupName, "SystemUserChangedGroupName" },
            { PushNotificationType.SystemUserAddedGroupAvatar, "SystemUserAddedGroupAvatar" },
            { PushNotificationType.SystemUserChangedGroupAvatar, "SystemUserChangedGroupAvatar" },
            { PushNotificationType.SystemUserLeftGroup, "SystemUserLeftGroup" }
        };
    }
}
