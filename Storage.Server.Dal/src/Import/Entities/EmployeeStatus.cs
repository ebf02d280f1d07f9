namespace Storage.Server.Dal.Import.Entities;

/// <summary>
/// Status of a user as the source server stores it in its user table.
/// </summary>
public enum EmployeeStatus
{
    Active = 1,
    Terminated = 2
}
