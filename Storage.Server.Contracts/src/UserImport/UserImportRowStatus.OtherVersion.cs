/*
 * Result for each imported row: "created" or "failed" when serialized.
 */
using System.Runtime.Serialization;

namespace Storage.Server.Contracts.UserImport;

public enum UserImportRowStatus
{
    [EnumMember(Value = "created")]
    Created,
    [EnumMember(Value = "failed")]
    Failed
}
