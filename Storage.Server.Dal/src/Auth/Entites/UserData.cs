/*
 * Flat record of a user joined with the user's optional contact, which
 * EntityMappingHelper.MapToUser splits into a User and, when ContactId is set, a nested Contact.
 */
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Models;

namespace Storage.Server.Dal.Auth.Entites
{
    public sealed class UserData
    {
        public long Id { get; set; }

        public int CustomerId { get; set; }

        public long? ContactId { get; set; }

        public string? Login { get; set; }

        /// <summary>
        /// Used as the contact's login when set; otherwise the mapper falls back to Login.
        /// </summary>
        public string? ContactLogin { get; set; }

        public string? PasswordHash { get; set; }

        public string? Name { get; set; }

        public string? FirstName { get; set; }

        public string? Surname { get; set; }

        public string? MiddleName { get; set; }

        public string? Email { get; set; }

        /// <summary>
        /// Stored as an int; the mapper casts it to UserType, and casts ContactType and
        /// ContactState to their enums the same way.
        /// </summary>
        public int Type { get; set; }

        public string? Jid { get; set; }

        public string? Json { get; set; }

        public UserStatus Status { get; set; }

        public int ContactType { get; set; }

        public string? FullName { get; set; }

        public DateTime? BirthDate { get; set; }

        public long? ImageId { get; set; }

        public string? Notes { get; set; }

        public DateTime? ArchivedDate { get; set; }

        public int ContactState { get; set; }

        public string? ExternalId { get; set; }

        public string? PhoneNumber { get; set; }

        public DateTime Timestamp { get; set; }

        public DateTime Modified { get; set; }

        /// <summary>
        /// Gender and Address have internal setters, so only code in this assembly can assign them.
        /// </summary>
        public Gender Gender { get; internal set; }

        public string? Address { get; internal set; }

        public bool IsConfirmed { get; set; }
        
        public long? PhotoId { get; set; }
        
        public string? Culture { get; set; }
    }
}
