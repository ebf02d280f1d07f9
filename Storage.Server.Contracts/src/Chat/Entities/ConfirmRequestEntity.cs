using System;

namespace Storage.Server.Contracts.Chat.Entities
{
    /// <summary>
    /// A stored confirmation request (e-mail confirmation, password reset and so on), found by its
    /// name key together with the hash key or the user.
    /// </summary>
    public sealed class ConfirmRequestEntity
    {
        public Int64 UserId { get; set; }

        public string NameKey { get; set; }
        public string HashKey { get; set; }

        public string Value { get; set; }

        /// <summary>
        /// Null when the request never expires.
        /// </summary>
        public DateTime? Expired { get; set; }

        public Int32 CustomerId { get; set; }
    }
}
