/*
 * Enums for file status and access level; as the zero values, Temporary and Public are what an
 * unset field of these types holds.
 */
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Entities;
using Storage.Server.Dal.Extensions;

namespace Storage.Server.Dal.Files.Entities;

public enum FileStatus
{
    Deleted = -1,
    Temporary = 0,
    Stored = 1
}

public enum FileAccessModifier
{
    Public = 0,
    Protected = 1,
    Private = 2
}
