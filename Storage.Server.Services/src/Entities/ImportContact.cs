/*
 * One contact to import, with personal data, work, contact entries, images, an external id and a
 * login.
 */
using System.Collections.Generic;
using Storage.Server.Contracts.Chat.V2.Contacts;

namespace Storage.Server.Services.Entities
{
    public sealed class ImportContact
    {
        public string Name { get; set; }
        public Gender? Sex { get; set; }
        /// <summary>
        /// Day, month and year are separate nullables, so a birth date with only some parts known
        /// can be held.
        /// </summary>
        public int? BirthDay { get; set; }
        public int? BirthMounth { get; set; }
        public int? BirthYear { get; set; }
        public string Email { get; set; }
        public WorkMetaInfo Work { get; set; }
        public List<ContactMetaInfo> Contacts { get; set; }
        public List<ImageMetaInfo> Images { get; set; }
        public string ExternalId { get; set; }
        public string Login { get; set; }
    }
}
