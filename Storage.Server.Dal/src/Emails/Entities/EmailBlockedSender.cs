/*
 * One blocked sender entry keyed by UserEmailId: address, display name, creation time, optional
 * contact and user ids, and an avatar flag.
 */
using System;

namespace Storage.Server.Dal.Emails.Entities
{
    public sealed class EmailBlockedSender
    {
        public long Id { get; set; }
        public long UserEmailId { get; set; }
        public string Email { get; set; }
        public DateTime CreatedAt { get; set; }
        public string Name { get; set; }
        public long? ContactId { get; set; }
        public long? UserId { get; set; }
        public bool HasAvatar { get; set; }
    }
}
