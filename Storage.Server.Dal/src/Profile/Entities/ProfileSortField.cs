namespace Storage.Server.Dal.Profile.Entities;

/// <summary>
/// Column by which the profile user list is sorted. The repositories of both databases name the
/// columns differently, so each name keeps a value of its own.
/// </summary>
public enum ProfileSortField
{
    Name = 0,
    FullName = 1,
    Login = 2,
    UserLogin = 3,
    Email = 4,
    Phone = 5,
    PhoneNumber = 6,
    BirthDate = 7,
    Birthdate = 8,
    Birtdate = 9,
    DateOfCreate = 10,
    Created = 11,
    LastVisit = 12,
    LastVisitDate = 13,
    DateTimeLast = 14,
    Type = 15,
    UserType = 16,
    Status = 17,
    State = 18,
    UserStatus = 19,
    CustomerName = 20,
    CustomerTitle = 21,
    Quota = 22,
    QuotaName = 23,
    UsingQuotaName = 24,
    QuotaSize = 25,
    UsingQuotaSize = 26,
    UsingQuotaSizeKB = 27,
    UsedMemory = 28
}
