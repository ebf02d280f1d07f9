/*
 * Declares the contract for sending push notifications to a Device: Apple chat pushes that use an
 * application type's settings, and FCM messages built from a PushMessage.
 */
using System.Net.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Storage.Server.Common;
using Storage.Server.Contracts.Chat.Push;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal;

namespace Storage.Server.Services.Impl.Notifications
{
    public interface IPushServiceFactory
    {
        /// <summary>
        /// isProduction defaults to true when callers omit it.
        /// </summary>
        void SendChatApnsPush(
            string brokerKey,
            ClientApplicationType appTypeSettings,
            JObject msgs,
            Device device,
            string messageId,
            bool isProduction = true);

        void SendFcmMessage(string brokerKey, Device device, PushMessage request, JObject msgs);
    }
}
