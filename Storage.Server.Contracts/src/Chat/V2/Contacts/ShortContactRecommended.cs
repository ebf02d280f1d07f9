/*
 * Extends ShortContact with a numeric recommendation type, phone numbers, department, an optional
 * birth date and email.
 */
using System;

namespace Storage.Server.Contracts.Chat.V2.Contacts
{
    public class ShortContactRecommended : ShortContact
    {
        public int RecommendationType { get; set; }
        public string PhoneNumbers { get; set; }
        public string Department { get; set; }
        public DateTime? BirthDate { get; set; }
        public string Email { get; set; }
    }
}
