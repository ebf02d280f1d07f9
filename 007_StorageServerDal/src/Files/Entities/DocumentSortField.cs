namespace Storage.Server.Dal.Files.Entities;

public enum DocumentSortField
{
    /// <summary>
    /// These values may be sent by clients or stored, so keep the numbers fixed.
    /// </summary>
    Id = 0,
    Name = 1,
    Type = 2,
    Size = 3,
    Author = 4,
    Date = 5,
    UpdateDate = 6,
    Owner = 7
}
