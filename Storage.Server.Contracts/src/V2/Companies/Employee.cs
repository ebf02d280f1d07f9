/*
 * Employee view with personal and job fields, an optional chat user id, a GeoId and language
 * skills. EmployeeEntity has the same fields except GeoId and LanguageSkills, so mapping through
 * MappingExtensions drops those two in one direction and leaves them empty or zero in the other.
 */
using System.Collections.Generic;

namespace Storage.Server.Contracts.V2.Companies
{
    public class Employee
    {
        public long EmployeeId { get; set; }
        public string EmployeeName { get; set; }
        public long? ChatUserId { get; set; }
        public string Position { get; set; }
        public string Role { get; set; }
        public EmployeeType EmployeeType { get; set; }
        public EmployeeStatus EmployeeStatus { get; set; }
        public bool Vehicle { get; set; }
        public long GeoId { get; set; }
        public int YearsOfExperience { get; set; }
        public string Gender { get; set; }
        public List<LanguageSkill> LanguageSkills { get; set; }
    }
}
