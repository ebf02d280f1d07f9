/*
 * Lists the fields documents can be sorted by; the values rise by implicit increment from Id = 0
 * through Owner = 7.
 */
using Storage.Server.Contracts.Entities;
using Storage.Server.Dal.Entities;
using Storage.Server.Dal.Extensions;
using System;
using Storage.Server.Contracts.Files;

namespace Storage.Server.Dal.Files.Entities
{
    public enum DocumentSortField
    {
        Id = 0,
        Name,
        Type,
        Size,
        Author,
        Date,
        UpdateDate,
        Owner
    }
}
