/*
 * Import source; Unknown is 0, so a default value serializes as "unknown".
 */
using System.Runtime.Serialization;

namespace Storage.Server.Contracts.UserImport;

public enum UserImportMode
{
    [EnumMember(Value = "unknown")]
    Unknown,
    [EnumMember(Value = "file")]
    File,
    [EnumMember(Value = "manual")]
    Manual
}
