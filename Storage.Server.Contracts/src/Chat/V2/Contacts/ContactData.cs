/*
 * Full contact record that can blank its own fields for viewers with less access. It implements
 * IHideContact by mapping JobPosition to Position and Phone to PhoneNumber, and reports no
 * manager. The three hide methods clear different sets of fields and all set HiddenProfile: Hide
 * clears the most, HideFriendsOf keeps Company and Department, and HideCompany also keeps
 * Position.
 */
using System;
using System.Collections.Generic;
using Storage.Server.Contracts.Chat.V2.Users;

namespace Storage.Server.Contracts.Chat.V2.Contacts
{
    public sealed class ContactData : IHideContact
    {
        public long Id { get; set; }
        public bool HiddenProfile { get; set; }
        public int State { get; set; }

        public string Jid { get; set; }
        public long? UserId { get; set; }
        public UserType Type { get; set; }
        public int OriginalType { get; set; }
        public string FullName { get; set; }
        public string Position { get; set; }
        public string Department { get; set; }

        public string Company { get; set; }
        public string Address { get; set; }
        public string PhoneNumber { get; set; }
        public string Fax { get; set; }
        public string Email { get; set; }
        public DateTime? BirthDate { get; set; }
        public long ImageId { get; set; }
        public string Notes { get; set; }
        public string Login { get; set; }
        public string Comment { get; set; }
        public DateTime? ArchivedDate { get; set; }

        /// <summary>
        /// Phones live in three places, PhoneNumber, PhoneNumbers and PhoneNumbers2; every hide
        /// method and the null Phone setter clear all three together so no copy stays visible.
        /// </summary>
        public IEnumerable<string> Emails { get; set; }
        public IEnumerable<string> PhoneNumbers { get; set; }
        public List<ContactPhoneEntity> PhoneNumbers2 { get; set; }

        /// <summary> The job position is Position. </summary>
        string IHideContact.JobPosition { get => Position; set => Position = value; }

        /// <summary> The phone is PhoneNumber; set to null, it clears the other phones too. </summary>
        string IHideContact.Phone
        {
            get => PhoneNumber;
            set
            {
                PhoneNumber = value;
                // Only null clears the lists; any other value replaces PhoneNumber alone and
                // leaves PhoneNumbers and PhoneNumbers2 as they were.
                if (value == null)
                {
                    PhoneNumbers = null;
                    PhoneNumbers2 = null;
                }
            }
        }

        /// <summary> Contact data carry no manager: there is nothing to show or hide. </summary>
        string IHideContact.Manager { get => null; set { } }

        public string ExternalId { get; set; }
        public string JsonHash { get; set; }

        public string Json { get; set; }
        public long? ImportedByUserId { get; set; }

        public string ImageBase64 { get; set; }

        public UserAccessTypes UserAccessType { get; set; }

        /// <summary>
        /// Clears work, address, email, fax, phone and birth-date fields but leaves Id, FullName,
        /// Jid, Login, Notes, Comment, image and Json fields as they are.
        /// </summary>
        public void Hide()
        {
            this.Company = null;
            this.Department = null;
            this.Position = null;
            this.Address = null;
            this.Email = null;
            this.Emails = null;
            this.Fax = null;
            this.PhoneNumber = null;
            this.PhoneNumbers = null;
            this.PhoneNumbers2 = null;
            this.BirthDate = null;
            this.HiddenProfile = true;
        }

        /// <summary>
        /// Keeps Company, Department and Position; clears only address, email, fax, phone and
        /// birth-date fields.
        /// </summary>
        public void HideCompany()
        {
   
            this.Address = null;
            this.Email = null;
            this.Emails = null;
            this.Fax = null;
            this.PhoneNumber = null;
            this.PhoneNumbers = null;
            this.PhoneNumbers2 = null;
            this.BirthDate = null;
            this.HiddenProfile = true;
        }

        /// <summary>
        /// Like HideCompany but also clears Position; Company and Department stay.
        /// </summary>
        public void HideFriendsOf()
        {
            this.Position = null;
            this.Address = null;
            this.Email = null;
            this.Emails = null;
            this.Fax = null;
            this.PhoneNumber = null;
            this.PhoneNumbers = null;
            this.PhoneNumbers2 = null;
            this.BirthDate = null;
            this.HiddenProfile = true;
        }
    }
}
