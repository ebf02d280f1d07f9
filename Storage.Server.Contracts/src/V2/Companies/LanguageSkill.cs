/*
 * Ties an employee id to a Language with an integer skill level.
 */
namespace Storage.Server.Contracts.V2.Companies
{
    public class LanguageSkill
    {
        public long EmployeeId { get; set; }

        public Language Language{ get; set; }
        
        public int SkillLevel { get; set; }
    }
}
