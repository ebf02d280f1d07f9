/*
 * Personal details stored with a confirmation request: company, department, name, position and an
 * optional birth date.
 */
using System;

namespace Storage.Server.Contracts.Chat.Entities
{
    public sealed class ConfirmRequestUserDataEntity
    {
        public string Company { get; set; }
        public string Department { get; set; }
        public string Name { get; set; }
        public string Position { get; set; }
        public DateTime? BirthDate { get; set; }
    }
}
