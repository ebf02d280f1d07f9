/*
 * Compact contact for lists, which can hide part of itself for viewers with less access. Hide
 * clears Company, blanks Surname and MiddleName to empty strings and sets HiddenProfile, while
 * HideFriendsOf and HideCompany only set HiddenProfile. Through IHideContact, JobPosition maps to
 * Position, and Phone and Manager always read null and ignore writes.
 */
using Storage.Server.Contracts.Chat.V2.Users;
using System;

namespace Storage.Server.Contracts.Chat.V2.Contacts
{
    public class ShortContact : IHideContact
    {
        public long Id { get; set; }
        /// <summary>
        /// Leaves Name, FirstName, Email, Position and Address untouched; Surname and MiddleName
        /// become empty strings, not null.
        /// </summary>
        public void Hide()
        {
            this.Company = null;
            this.HiddenProfile = true;
            Surname = string.Empty;
            MiddleName = string.Empty;
        }

        public void HideFriendsOf()
        {
            this.HiddenProfile = true;
        }

        public void HideCompany()
        {
      
            this.HiddenProfile = true;
        }

        public string Email { get; set; }
        public string Name { get; set; }
        public UserType Type { get; set; }
        public string ImageBase64 { get; set; }
        public bool HasAvatar { get; set; }
        public string Jid { get; set; }
        public long? UserId { get; set; }
        public string Address { get; set; }
        public string Company { get; set; }
        public string Surname { get; set; }
        public string FirstName { get; set; }
        public string MiddleName { get; set; }

        /// <summary>
        /// Computed from ImageBase64: true for any non-empty string, so it can differ from the
        /// separately set HasAvatar flag.
        /// </summary>
        public bool HasImage => !string.IsNullOrEmpty(this.ImageBase64);
        public bool IsRecommend { get; set; }
        public int State { get; set; }
        public UserAccessTypes UserAccessType { get; set; }
        public DateTime? StateDate { get; set; }
        public DateTime? HoldTo { get; set; }

       

        /// <summary>
        /// Returns Name, which may be null.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }

        public bool HiddenProfile { get; set; }
        public string Position { get; set; }
        public int CustomerId { get; set; }

        /// <summary> The job position is Position. </summary>
        string IHideContact.JobPosition { get => Position; set => Position = value; }
        /// <summary> A short contact carries no phone and no manager: there is nothing to show or hide. </summary>
        string IHideContact.Phone { get => null; set { } }
        string IHideContact.Manager { get => null; set { } }
    }
}
