using Storage.Server.Common;
using System;
using System.Text.Json.Serialization;

namespace Storage.Server.Services.Emails.Entities
{
    /// <summary>
    /// Request for a localized system or user message. Type sets the scope, and Param holds the
    /// values for the format placeholders.
    /// </summary>
    public sealed class GetMessageEntity
    {
        /// <summary>
        /// Тип области действия сообщения
        /// </summary>
        [JsonPropertyName("type")]
        public MessageSettingsType Type { get; set; }

        /// <summary>
        /// Email получателя, если Null --> системное сообщение
        /// </summary>
        [JsonPropertyName("email")]
        public string Email { get; set; }

        /// <summary>
        /// Параметры сообщения
        /// </summary>
        [JsonPropertyName("param")]
        public object[] Param { get; set; }

        /// <summary>
        /// Culture
        /// </summary>
        [JsonPropertyName("culture")]
        public string Culture { get;set; }
    }
}
