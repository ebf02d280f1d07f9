/*
 * A job record: company, department, role and position, with hire and fire dates that may each be
 * null.
 */
using System;

namespace Storage.Server.Services.Entities
{
    public sealed class WorkMetaInfo
    {
        public string Company { get; set; }

        public string Department { get; set; }

        public string Role { get; set; }

        public string Position { get; set; }
        
        public DateTime? FireDate { get; set; }
        
        public DateTime? HireDate { get; set; }
    }
}
