/*
 * Detailed view of a contact that can blank fields for viewers with less access. Through
 * IHideContact, JobPosition maps to Position, Phone reads the first phone found and can only clear
 * phones, and Manager is always null. Hide clears the most, HideFriendsOf keeps Department and
 * Company, and HideCompany keeps work fields and About too. Equality and hashing use Id alone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Storage.Server.Contracts.Chat.V2.Users;

namespace Storage.Server.Contracts.Chat.V2.Contacts
{
    public sealed class ContactDetails : IHideContact
    {
        public long Id { get; set; }
        public string FullName { get; set; }
        public string FirstName { get; set; }
        public string MiddleName { get; set; }
        public string Surname { get; set; }
        public string Position { get; set; }
        public string Address { get; set; }
        public string Role { get; set; }
        public string Department { get; set; }
        public DepartmentModel[] Departments { get; set; }
        public string Company { get; set; }
        public UserType Type { get; set; }
        public int State { get; set; }
        public string City { get; set; }
        public string ImageBase64 { get; set; }
        public IEnumerable<string> MobilePhone { get; set; }
        public IEnumerable<string> WorkPhone { get; set; }
        public string LocalPhone { get; set; }
        public string Email { get; set; }
        public string Jid { get; set; }
        public long? UserId { get; set; }
        public DateTime? BirthDate { get; set; }
        public string About { get; set; }
        public UserAccessTypes UserAccessType { get; set; }
        public bool HasAvatar { get; set; }
        public bool HiddenProfile { get; set; }
        public DateTime? Timestamp { get; set; }
        public DateTime? CreatedAt { get; set; }

        /// <summary> The job position is Position. </summary>
        string IHideContact.JobPosition { get => Position; set => Position = value; }

        /// <summary> The first of the phones; set to null, it clears every phone (as Hide does). </summary>
        string IHideContact.Phone
        {
            // Prefers LocalPhone, then the first mobile, then the first work number; e.g.
            // LocalPhone null, MobilePhone empty and WorkPhone ["100"] gives "100". Null when none
            // exist.
            get => LocalPhone ?? MobilePhone?.FirstOrDefault() ?? WorkPhone?.FirstOrDefault();
            set
            {
                // Any non-null value is ignored: the setter can clear phones but never set one.
                if (value == null)
                {
                    // Phone lists become empty rather than null, matching the hide methods.
                    MobilePhone = new List<string>();
                    WorkPhone = new List<string>();
                    LocalPhone = null;
                }
            }
        }

        /// <summary> Contact details carry no manager: there is nothing to show or hide. </summary>
        string IHideContact.Manager { get => null; set { } }

        /// <summary>
        /// Clears Position, Role, Department, Company, phones, Email, BirthDate and About; names,
        /// Address, City, the Departments array, image and ids are kept.
        /// </summary>
        public void Hide()
        {
            // MobilePhone and WorkPhone both end up referring to this one empty list instance.
            List<string> emptyPhones = new List<string>();
            Position = null;
            Role = null;
            Department = null;
            Company = null;
            MobilePhone = emptyPhones;
            WorkPhone = emptyPhones;
            LocalPhone = null;
            Email = null;
            BirthDate = null;
            About = null;
            HiddenProfile = true;
        }

        /// <summary>
        /// Like Hide but keeps Department and Company.
        /// </summary>
        public void HideFriendsOf()
        {
            List<string> emptyPhones = new List<string>();
            Position = null;
            Role = null;
            MobilePhone = emptyPhones;
            WorkPhone = emptyPhones;
            LocalPhone = null;
            Email = null;
            BirthDate = null;
            About = null;
            HiddenProfile = true;
        }

        /// <summary>
        /// Keeps Position, Role, Department, Company and About; clears only phones, email and birth
        /// date.
        /// </summary>
        public void HideCompany()
        {
            List<string> emptyPhones = new List<string>();
            MobilePhone = emptyPhones;
            WorkPhone = emptyPhones;
            LocalPhone = null;
            Email = null;
            BirthDate = null;
            HiddenProfile = true;
        }

        public override bool Equals(object obj)
        {
            if (obj == this)
                return true;
            var otherContact = obj as ContactDetails;
            if (otherContact == null)
                return false;

            // Compares Id only, so two details for the same contact with different field values
            // are equal.
            return Id == otherContact.Id;
        }

        public override int GetHashCode()
        {
            // Matches Equals by hashing Id alone.
            return Id.GetHashCode();
        }
    }
}
