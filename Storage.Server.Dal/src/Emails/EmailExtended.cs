/*
 * ImapAuthFailureResult pairs a failure count with a blocked flag, the same two values UserEmail
 * keeps as ImapAuthFailCount and ImapAuthBlocked. ShortEmailMessage carries a message's Id and Uid
 * with its revoked, deleted, read and important flags and a Tag value.
 */
using DevGroup.CardDav.Data;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Emails;
using Storage.Server.Contracts.Entities.Email;
using Storage.Server.Dal.Emails.Entities;
using Storage.Server.Dal.Messages;

namespace Storage.Server.Dal.Emails
{
    public sealed class ImapAuthFailureResult
    {
        public int FailCount { get; set; }
        public bool Blocked { get; set; }
    }
}

namespace Storage.Server.Dal.Emails.Entities
{
    public sealed class ShortEmailMessage
    {
        public long Uid { get; set; }
        public long Id { get; set; }
        public bool IsRevoked { get; set; }
        public bool IsDeleted { get; set; }
        public bool WasRead { get; set; }
        public bool Important { get; set; }
        public long Tag { get; set; }
    }
}
