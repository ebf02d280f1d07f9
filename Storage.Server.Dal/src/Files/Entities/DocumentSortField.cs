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
    Owner = 7,

    // Other names of the same fields, as sort field strings name them (Enum.Parse).
    /// <summary>The same as Owner.</summary>
    OwnerName = Owner,
    /// <summary>The same as Owner.</summary>
    User = Owner,
    /// <summary>The same as UpdateDate.</summary>
    Timestamp = UpdateDate,
    /// <summary>The same as UpdateDate.</summary>
    Edited = UpdateDate,
    /// <summary>The same as Date.</summary>
    Created = Date,
    /// <summary>The same as Type.</summary>
    MimeType = Type
}
