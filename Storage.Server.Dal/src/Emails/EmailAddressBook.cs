/*
 * Holds an address book entry with an owner and computes its hash: an MD5 of the address and the
 * owner id. For an address of the form "Name <addr>", only the bracketed address is hashed, so the
 * same mailbox under different display names gets one hash.
 */
using System.Data.Common;
using Dapper;
using Storage.Server.Common.Extensions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Emails;
using Storage.Server.Contracts.Entities.Email;
using Storage.Server.Contracts.Events;
using Storage.Server.Contracts.Files;
using Storage.Server.Contracts.Messages;
using Storage.Server.Dal.Emails.Entities;
using Storage.Server.Dal.Messages;

namespace Storage.Server.Dal.Emails
{
    public sealed class EmailAddressBook
    {
        public long Id { get; set; }
        public string Address { get; set; }
        public long OwnerId { get; set; }
        public string Hash { get; set; }

        public string CalcHash()
        {
            // A null Address throws here.
            var data = $"{Address.ToLowerInvariant()}_{OwnerId}";
            var hash = data.ComputeMd5String();
            // Any other count of "<" keeps the hash of the full lowercased string.
            var parts = Address.Split("<");
            if (parts.Length == 2)
            {
                var innerAddress = parts[1].Replace("<", "").Replace(">", "");
                data = $"{innerAddress}_{OwnerId}";
                hash = data.ComputeMd5String();
            }

            return hash;
        }
    }
}
