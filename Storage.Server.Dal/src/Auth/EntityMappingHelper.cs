/*
 * Maps UserData to the User model. Scalar fields copy across and stored integer codes are cast to
 * their enums. A nested Contact is built only when a contact id is present, and it can supply the
 * user's name.
 */
using Storage.Server.Contracts.Chat.V2.Users;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Auth.Entites;

namespace Storage.Server.Dal.Auth
{
    public static class EntityMappingHelper
    {
        /// <summary>
        /// A null row maps to null rather than throwing.
        /// </summary>
        public static User? MapToUser(this UserData? userData)
        {
            if (userData is null)
            {
                return null;
            }

            // Timestamp becomes DateOfCreate; the int cast to UserType accepts any value, even one
            // that no enum member names.
            var user = new User
            {
                ContactId = userData.ContactId,
                CustomerId = userData.CustomerId,
                Id = userData.Id,
                Login = userData.Login,
                Name = userData.Name,
                PasswordHash = userData.PasswordHash,
                Type = (UserType)userData.Type,
                Status = userData.Status,
                Email = userData.Email,
                Jid = userData.Jid,
                DateOfCreate = userData.Timestamp,
                Modified = userData.Modified,
                Gender = userData.Gender,
                PhotoId = userData.PhotoId,
                Culture = userData.Culture
            };

            // Without a ContactId, no Contact is built and the user's name stays as read.
            if (userData.ContactId.HasValue)
            {
                // The contact login falls back to the user login when ContactLogin is null, and
                // Email and Jid are shared with the user.
                user.Contact = new Contact
                {
                    FirstName = userData.FirstName,
                    Surname = userData.Surname,
                    MiddleName = userData.MiddleName,
                    Id = userData.ContactId.Value,
                    Login = userData.ContactLogin ?? userData.Login,
                    FullName = userData.FullName,
                    Json = userData.Json,
                    Jid = userData.Jid,
                    ImageId = userData.ImageId,
                    BirthDate = userData.BirthDate,
                    ExternalId = userData.ExternalId,
                    Email = userData.Email,
                    PhoneNumber = userData.PhoneNumber,
                    Type = (UserType)userData.ContactType,
                    State = (ContactState)userData.ContactState,
                    Notes = userData.Notes,
                    Address = userData.Address,
                    IsConfirmed = userData.IsConfirmed
                };

                // Fills a null or empty user name from the contact: Name "" with ContactId 5 takes
                // Contact.GetFullName(), while Name "Admin" is kept.
                if (string.IsNullOrEmpty(user.Name))
                {
                    user.Name = user.Contact.GetFullName();
                }
            }

            return user;

        }
    }
}
