/*
 * Numeric codes for the filters that can be applied to user profiles, from activity and department
 * to quota usage; an unset field holds None (0).
 */
namespace Storage.Server.Controllers.Models.V2.Profile
{
    /// <summary>
    /// Подтверждные фильтры профиля пользователя.
    /// </summary>
    public enum ProfileFilterType
    {
        None = 0,
        Active = 1,
        Type = 2,        
        Department = 3,
        Email = 4,
        Role = 5,
        Status = 6,
        Customer = 7,
        Position = 8,
        RoleType = 9,
        Supervisor = 10,
        Gender = 11,
        Geo = 12,
        BirthDate = 13,
        DateOfCreate = 14,
        LastVisitDate = 15,
        QuotaType = 16,
        QuotaSize = 17,
        QuotaUsed = 18,
    }
}
