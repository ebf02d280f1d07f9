/*
 * Flat employee row that matches Employee without GeoId and LanguageSkills. ChatUserId may be
 * null, and the employee type and status are enums.
 */
namespace Storage.Server.Contracts.V2.Companies
{
    public class EmployeeEntity
    {
        public long EmployeeId { get; set; }
        public string EmployeeName { get; set; }
        public long? ChatUserId { get; set; }
        public string Position { get; set; }
        public string Role { get; set; }
        public EmployeeType EmployeeType { get; set; }
        public EmployeeStatus EmployeeStatus { get; set; }
        public bool Vehicle { get; set; }
        public int YearsOfExperience { get; set; }
        public string Gender { get; set; }
    }
}
