/*
 * Fields a profile list can be filtered on, with fixed explicit numbers, plus a three-state
 * operation outcome whose default is None.
 */
namespace Storage.Server.Controllers.Models.V2.Profile
{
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
    QuotaUsed = 18
  }

  public enum SafeUserOperationStatus
  {
    None,
    Success,
    Error
  }
}
