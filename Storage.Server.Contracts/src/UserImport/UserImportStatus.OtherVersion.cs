/*
 * Overall import result, serialized by [EnumMember] as success, partial or failed.
 */
using System.Runtime.Serialization;

namespace Storage.Server.Contracts.UserImport;

public enum UserImportStatus
{
    [EnumMember(Value = "success")]
    Success,
    [EnumMember(Value = "partial")]
    Partial,
    [EnumMember(Value = "failed")]
    Failed
}
