/*
 * Stores a user's address book, with owner, type and CTag/ETag versions, for the CardDAV
 * IAddressBook interface.
 */
using DevGroup.CardDav;

namespace Storage.Server.Dal.Addresses.Entities
{
    public sealed class UserAddressBook : IAddressBook
    {
        public long Id { get; set; }

        public string Name { get; set; } = null!;

        public string? Color { get; set; }

        public long OwnerId { get; set; }

        public UserAddressBookType Type { get; set; }

        /// <summary>
        /// CTag, ETag and Uid default to null!, so whoever creates a book must set them.
        /// </summary>
        public string CTag { get; set; } = null!;

        public string ETag { get; set; } = null!;

        public string? Prefix { get; set; }

        public string? CardUrl { get; set; }

        public string Uid { get; set; } = null!;

        public DateTime? ChangedAt { get; set; }

        public DateTime? Timestamp { get; set; }
    }
}
