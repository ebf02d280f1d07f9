/*
 * Data for adding a confirmation request: the user id, a name key and a hash key, a value, an
 * optional expiry time and the customer id.
 */
using System;

namespace Storage.Server.Contracts.Chat.Entities
{
    public sealed class ConfirmRequestsAdd
    {
        public Int64 UserId { get; set; }

        public string NameKey { get; set; }
        public string HashKey { get; set; }

        public string Value { get; set; }

        public DateTime? Expired { get; set; }

        public Int32 CustomerId { get; set; }
    }
}
