/*
 * Person profile with id, full and split names, sex, age, birth date parts, login, email, current
 * work, contact entries and images.
 */
using System.Collections.Generic;
using Storage.Server.Contracts.Chat.V2.Contacts;

namespace Storage.Server.Services.Entities
{
    public sealed class PersonMetaInfo
    {
        public long Id { get; set; }

        public string FullName { get; set; }

        public string FirstName { get; set; }

        public string LastName { get; set; }
        
        public Gender? Sex { get; set; }

        /// <summary>
        /// Age is held apart from the birth date parts, and nothing here derives one from the
        /// other.
        /// </summary>
        public int? Age { get; set; }
        
        public int? BirthDay { get; set; }

        public int? BirthMounth { get; set; }

        public int? BirthYear { get; set; }
        
        public string Login { get; set; }
        
        public string Email { get; set; }

        public WorkMetaInfo CurrentWork { get; set; }

        public List<ContactMetaInfo> Contacts { get; set; }

        public List<ImageMetaInfo> Images { get; set; }
    }
}
